/*
 * Holds the outcome of a compilation: compiled networks and errors, each copied into an array from
 * the given sequences. For a whole program it also holds the compiled program code and a map from
 * an integer network key to a unit name. A program result counts as successful only when its error
 * array is empty.
 */
using StParser;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.SourceModel;

namespace Jalmenex.STLanguage.Application.Compilation
{
    public class CompilationResult
    {
        public PCodeNetwork[] CompiledNetworks { get; }

        public ProgramError[] Errors { get; }

        public CompilationResult(
            IEnumerable<PCodeNetwork> compiledNetworks, 
            IEnumerable<ProgramError> errors)
        {
            CompiledNetworks = compiledNetworks.ToArray();
            Errors = errors.ToArray();
        }
    }

    public class CompileProgramResult : CompilationResult
    {
        internal CompiledProgramCode ProgramCode { get; }

        /// <summary>
        /// This is null unless a constructor was given it. AsError results always leave both this
        /// and ProgramCode null.
        /// </summary>
        internal IReadOnlyDictionary<int, string> NetworkToUnitName { get; }

        private CompileProgramResult(
            IEnumerable<PCodeNetwork> compiledNetworks, 
            IEnumerable<ProgramError> errors,
            IReadOnlyDictionary<int, string> networkToUnitName = null,
            CompiledProgramCode programCode = null) : base(compiledNetworks, errors)
        {
            NetworkToUnitName = networkToUnitName;
            ProgramCode = programCode;
        }

        internal CompileProgramResult(IEnumerable<PCodeNetwork> compiledNetworks, 
            IReadOnlyDictionary<int, string> networkToUnitName = null, CompiledProgramCode programCode = null) 
            : this(compiledNetworks, Enumerable.Empty<ProgramError>(), networkToUnitName, programCode)
        { }

        /// <summary>
        /// Builds a failed result with no networks and exactly one error.
        /// </summary>
        internal static CompileProgramResult AsError(ProgramError error) => 
            new CompileProgramResult(Enumerable.Empty<PCodeNetwork>(), Enumerable.Repeat(error, 1));

        internal bool IsSuccessful() => Errors.Length == 0;
    }
}
