/*
 * Immutable result of a program build holding the compiled code plus two int-keyed lookups, one
 * giving a unit name and one giving a NetworkLocatedFunction. The constructor stores the three
 * references as given and does no null checks.
 */
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Backend.Environments;


namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public class BuildProgramResult
    {
        public CompiledProgramCode ProgramCode { get; }

        public IReadOnlyDictionary<int, string> NetworkToUnitName { get; }

        public IReadOnlyDictionary<int, NetworkLocatedFunction> NetworkLocatedFunctions { get; }


        public BuildProgramResult(CompiledProgramCode programCode, IReadOnlyDictionary<int, string> networkToUnitName, IReadOnlyDictionary<int, NetworkLocatedFunction> networkLocatedFunctions)
        {
            ProgramCode = programCode;
            NetworkToUnitName = networkToUnitName;
            NetworkLocatedFunctions = networkLocatedFunctions;
        }
    }
}
