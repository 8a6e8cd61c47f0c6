/*
 * Bundles a function block's unit snapshot and documentation with the ids of the source files it
 * depends on.
 */
using Jalmenex.STLanguage.Domain.Documentation;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Application.BoundaryObjects
{
    public sealed class FunctionBlockData
    {
        public CompilationUnitData UnitData { get; }

        public FunctionBlockDocumentation Documentation { get; }


        public IReadOnlyCollection<string> InvokedSourceFileIds { get; }


        /// <summary>
        /// With the ids argument omitted, InvokedSourceFileIds holds null;
        /// FunctionBlockAddedEventHandler passes its deduplicated id array.
        /// </summary>
        public FunctionBlockData(CompilationUnitData unitData, FunctionBlockDocumentation documentation, IReadOnlyCollection<string>? invocationSourceFileIds = null)
        {
            UnitData = unitData;
            Documentation = documentation;
            InvokedSourceFileIds = invocationSourceFileIds;
        }
    }
}
