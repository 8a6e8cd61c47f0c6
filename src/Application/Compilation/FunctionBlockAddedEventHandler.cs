/*
 * Answers a FunctionBlockAdded event in the same way as the function handler, but gathers
 * dependencies from two sources. One source is units named by function calls. The other is units
 * whose names match the type names of declared variables. The merged ids are deduplicated
 * ordinally before the output adapter is notified, so a file that is both called and used as a
 * type appears once. A missing unit, documentation or source document throws
 * InvalidOperationException before any notification.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

namespace Jalmenex.STLanguage.Application.Compilation
{
    /// <summary>
    /// Reports a newly added function block with the files of the functions it calls and of the
    /// units named by the types of the variables it declares.
    /// </summary>
    internal class FunctionBlockAddedEventHandler : DomainTemplates.IDomainEventHandler<FunctionBlockAdded>
    {
        private readonly IUnitRepository _unitRepository;
        private readonly IOutputAdapter _outputAdapter;
        private readonly ISourceDocumentRepository _sourceDocumentRepo;


        public FunctionBlockAddedEventHandler(IUnitRepository unitRepository, IOutputAdapter outputAdapter, 
            ISourceDocumentRepository sourceDocumentRepo)
        {
            _unitRepository = unitRepository;
            _outputAdapter = outputAdapter;
            _sourceDocumentRepo = sourceDocumentRepo;
        }

        public void Handle(FunctionBlockAdded ev)
        {
            var unit = _unitRepository.LoadBySourceFileId(ev.SourceFileId) ??
                      throw new InvalidOperationException();

            // Both queries are deferred and reach the repository only when the merged list is
            // materialised below.
            var invokedFunctionFileIds = GetInvokedFunctionsSourceFileIds(unit.Symbols);
            var usedFunctionBlockFileIds = GetInvokedFunctionBlocksSourceFileIds(unit.Symbols);

            // Distinct keeps first appearances in order. Calls into f1 plus variables typed from
            // f1 and fb2 give [f1, f1, fb2], which becomes [f1, fb2].
            var allDependenciesFiles = invokedFunctionFileIds.Concat(usedFunctionBlockFileIds).Distinct(StringComparer.Ordinal).ToArray();

            var documentation = unit.Environment.GetFunctionBlockTemplate(unit.Name)?.Documentation ??
                throw new InvalidOperationException();

            // The document is loaded by the unit's own file id, which the lookup above matched to
            // the event's id.
            var document = _sourceDocumentRepo.LoadByFileId(unit.SourceFileId) ??
                           throw new InvalidOperationException();

            _outputAdapter.NotifyOnFunctionBlockChanged(
                new FunctionBlockData(CompilationUnitData.Create(unit, document.Code), documentation,
                    allDependenciesFiles));
        }

        private IEnumerable<string> GetInvokedFunctionsSourceFileIds(IEnumerable<ISymbol> ownerUnitSymbols)
        {
            return ownerUnitSymbols.OfType<FunctionInvocationSymbol>()
                .SelectMany(symbol => _unitRepository.LoadByName(symbol.Function.Name))
                .Select(unit => unit.SourceFileId);
        }

        private IEnumerable<string> GetInvokedFunctionBlocksSourceFileIds(IEnumerable<ISymbol> ownerUnitSymbols)
        {
            // Every declared variable's type name is looked up; a type name with no matching unit
            // adds no id.
            return ownerUnitSymbols.OfType<VariableDeclarationSymbol>()
                .SelectMany(symbol => _unitRepository.LoadByName(symbol.VariableType.Name))
                .Select(unit => unit.SourceFileId);
        }

    }
}
