/*
 * Bundles a function's unit snapshot and documentation with the ids of the source files of the
 * functions it calls.
 */
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Documentation;

namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public sealed class FunctionData
    {
        public CompilationUnitData UnitData { get; }

        public FunctionDocumentation Documentation { get; }


        public IReadOnlyCollection<string> InvokedFunctionChanges { get; }


        /// <summary>
        /// With the invocations argument omitted, InvokedFunctionChanges holds null;
        /// FunctionAddedEventHandler passes its deduplicated file ids.
        /// </summary>
        public FunctionData(CompilationUnitData unitData, FunctionDocumentation documentation, IReadOnlyCollection<string>? invocations = null)
        {
            UnitData = unitData;
            Documentation = documentation;
            InvokedFunctionChanges = invocations;
        }
    }
}
