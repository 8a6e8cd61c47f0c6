/*
 * Re-analyses every user unit other than the one just changed and announces each through the given
 * event handler. For each unit, the syntax tree is rebuilt from its existing AST and analysed,
 * then turned back into a CompilationUnit. The new unit gets freshly selected symbols and the
 * unit's previously stored type. The rule checks for recursion and invocation nesting add their
 * errors, name-overlap analysis runs, and the unit is stored. Only then is the update event raised
 * for it.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Application.Compilation
{
    public class UpdateDependentUnitsService : IUpdateDependentUnitsService
    {
        private readonly IUnitRepository _unitsRepo;
        private readonly IProgramBuilder _programBuilder;
        private readonly SymbolAnalyzer _symbolAnalizer;
        private readonly IEnforceCompilationUnitRules _enforceCompilationUnitRules;
        private readonly IAnalyseNameOverlappingErrorExistanceService _analyseNameOverlappingErrorExistance;

        public UpdateDependentUnitsService(IUnitRepository unitsRepo, IProgramBuilder programBuilder,
            IAnalyseNameOverlappingErrorExistanceService analyseNameOverlappingErrorExistance)
        {
            _unitsRepo = unitsRepo;
            _programBuilder = programBuilder;
            _analyseNameOverlappingErrorExistance = analyseNameOverlappingErrorExistance;
            _symbolAnalizer = new SymbolAnalyzer();
            // The rule set is built once per service and shares the unit repository that
            // SlimUpdateUnit later stores into.
            _enforceCompilationUnitRules = new OrCompilationUnitRules(
                new DetectRecursionService(unitsRepo),
                new DetectInvalidFbInvocationNestingService(unitsRepo, 8)
            );
        }

        public void UpdateUnit(CompilationUnit unit, DomainTemplates.IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            // Every other user unit is rebuilt, not only those that reference the changed unit;
            // the changed unit is excluded by file id.
            var dependentUnits = _unitsRepo.LoadAllUserUnits().
                Where(o => o.SourceFileId != unit.SourceFileId);

            foreach (var u in dependentUnits)
            {
                var tree = _programBuilder.RebuildSyntaxTree(null, u.AST, u.SourceFileId);
                SlimUpdateUnit(tree, unitUpdatedEventHandler);
            }
        }

        private void SlimUpdateUnit(AbstractSyntaxTree tree, DomainTemplates.IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            // The previous type is read before Store replaces the unit, and a file id no longer in
            // the repository throws.
            var type = (_unitsRepo.LoadBySourceFileId(tree.SourceFileId) ?? throw new InvalidOperationException()).Type;

            _programBuilder.Analyze(tree);

            var unit = CompilationUnit.FromTree(tree, _symbolAnalizer.SelectSymbolsFromTree(tree), type);
            // Rule errors are added before the overlap analysis and the store, so the stored unit
            // carries them.
            unit.AddErrors(_enforceCompilationUnitRules.EnforceTo(unit));
            _analyseNameOverlappingErrorExistance.AnalyseUnit(unit);
            _unitsRepo.Store(unit);

            // The event follows the store, so a handler that reloads by this file id gets the
            // updated unit.
            unitUpdatedEventHandler.Handle(new CompilationUnitUpdatedEvent(unit.SourceFileId));
        }
    }
}
