/*
 * Answers a FunctionAdded event by sending the output adapter the function's unit data, source
 * code and documentation. It also sends the file ids of every unit named by a function call inside
 * it. The unit, its source document and its documentation are loaded by the event's file id. If
 * any of the three is missing, InvalidOperationException is thrown before anything is sent.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

namespace Jalmenex.STLanguage.Application.Compilation
{
    internal class FunctionAddedEventHandler : DomainTemplates.IDomainEventHandler<FunctionAdded>
    {
        private readonly IOutputAdapter _outputAdapter;
        private readonly IUnitRepository _unitRepository;
        private readonly ISourceDocumentRepository _sourceDocumentRepo;


        public FunctionAddedEventHandler(IOutputAdapter outputAdapter, IUnitRepository unitRepository, 
            ISourceDocumentRepository sourceDocumentRepo)
        {
            _outputAdapter = outputAdapter;
            _unitRepository = unitRepository;
            _sourceDocumentRepo = sourceDocumentRepo;
        }

        public void Handle(FunctionAdded ev)
        {
            var unit = _unitRepository.LoadBySourceFileId(ev.SourceFileId) ??
                throw new InvalidOperationException();

            var document = _sourceDocumentRepo.LoadByFileId(ev.SourceFileId) ??
                           throw new InvalidOperationException();

            // Documentation comes from the unit's own environment, looked up by the unit's name. A
            // missing function or null documentation both throw.
            var documentation = unit.Environment.GetFunction(unit.Name)?.Documentation ??
                throw new InvalidOperationException();
   
            // Several calls into one file collapse to a single entry through ordinal comparison;
            // one name matching units in several files still gives one entry per file.
            var invocationsSourceFiles = GetInvokedFunctionsSourceFileIds(unit.Symbols).Distinct(StringComparer.Ordinal)
                .ToArray();

            _outputAdapter.NotifyOnFunctionChanged(new FunctionData(CompilationUnitData.Create(unit, document.Code), documentation, invocationsSourceFiles));
        }


        /// <summary>
        /// SelectMany lets one call contribute several file ids when LoadByName returns several
        /// units, and an empty result contributes none.
        /// </summary>
        private IEnumerable<string> GetInvokedFunctionsSourceFileIds(IEnumerable<ISymbol> ownerUnitSymbols)
        {
            return ownerUnitSymbols.OfType<FunctionInvocationSymbol>()
                .SelectMany(symbol => _unitRepository.LoadByName(symbol.Function.Name))
                .Select(unit => unit.SourceFileId);
        }
    }
}
