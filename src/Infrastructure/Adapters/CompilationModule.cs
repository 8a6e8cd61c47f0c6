/*
 * Coordinates edits to a set of compilation units kept in a unit repository, a source document
 * repository and a shared ProgramEnvironment scope. Changed sources are parsed and analysed
 * through the program builder. Each rebuilt unit then gets symbol selection, name-overlap analysis
 * and storage. Units that depend on a changed unit are passed to the update-dependent-units
 * service. Whole-program compilation goes to the builder and code actions to the context-menu
 * service. Whenever a unit goes away or changes its name, its old name must also be taken out of
 * the environment scope, which RemoveLocalUnit and OnUnitNameChanged do.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Application;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Application.Compilation;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SourceModel.CodeActions;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class CompilationModule : ICompilationModule
    {
        private readonly ProgramEnvironment _moduleEnvironment;
        private readonly IUnitRepository _unitsRepository;
        private readonly SymbolAnalyzer _symbolAnalizer;
        private readonly IAddCompilationUnitService _addCompilationUnitService;
        private readonly IUpdateDependentUnitsService _updateDependentUnitsService;
        private readonly ProgramBuilder _programBuilder;
        private readonly IInitializeProgramService _initializeProgramService;
        private readonly IEnforceCompilationUnitRules _enforceCompilationUnitRules;
        private readonly IAnalyseNameOverlappingErrorExistanceService _analyseNameOverlappingErrorExistance;
        private readonly ISourceDocumentRepository _sourceDocumentRepo;
        private readonly IDomainEventHandler<FunctionAdded> _functionAddedHandler;
        private readonly IDomainEventHandler<FunctionBlockAdded> _functionBlockAddedHandler;
        private ICollectEditorContextMenuService _collectEditorContextMenuService;

        public CompilationModule(
            IUnitRepository unitRepository,
            ISourceDocumentRepository sourceDocumentRepo,
            ProgramEnvironment moduleEnvironment,
            ProgramBuilder programBuilder,
            IAnalyseNameOverlappingErrorExistanceService analyseNameOverlappingErrorExistance,
            IUpdateDependentUnitsService updateDependentUnitsService,
            IAddCompilationUnitService addCompilationUnitService,
            SymbolAnalyzer symbolAnalizer,
            IInitializeProgramService initializeProgramService,
            IOutputAdapter outputAdapter,
            ICollectEditorContextMenuService collectEditorContextMenuService
            )
        {
            this._moduleEnvironment = moduleEnvironment;
            this._unitsRepository = unitRepository;
            this._programBuilder = programBuilder;
            this._analyseNameOverlappingErrorExistance = analyseNameOverlappingErrorExistance;
            this._updateDependentUnitsService = updateDependentUnitsService;
            this._addCompilationUnitService = addCompilationUnitService;
            this._symbolAnalizer = symbolAnalizer;
            this._initializeProgramService = initializeProgramService;
            this._collectEditorContextMenuService = collectEditorContextMenuService;
            // Unit rules combine recursion detection and invalid function block invocation nesting
            // through OrCompilationUnitRules; UpdateUnit adds whatever errors EnforceTo returns to
            // the updated unit.
            this._enforceCompilationUnitRules = new OrCompilationUnitRules(new DetectRecursionService(this._unitsRepository),
                                                                           new DetectInvalidFbInvocationNestingService(unitRepository, 8));
            this._sourceDocumentRepo = sourceDocumentRepo;
            // These two handlers are used only by AddUnitsBySources, which registers them for that
            // call; both get the output adapter and the two repositories.
            this._functionAddedHandler = new FunctionAddedEventHandler(outputAdapter, unitRepository, sourceDocumentRepo);
            this._functionBlockAddedHandler = new FunctionBlockAddedEventHandler(unitRepository, outputAdapter, sourceDocumentRepo);
        }

        [Obsolete]
        public IEnumerable<ICompilationUnit> CurrentUnits => this._unitsRepository.LoadAll();

        public FunctionData AddNewFunction(string sourceFile, IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            return _addCompilationUnitService.AddNewFunction(sourceFile, unitUpdatedEventHandler);
        }

        public FunctionBlockData AddNewFunctionBlock(string sourceFile, IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            return _addCompilationUnitService.AddNewFunctionBlock(sourceFile, unitUpdatedEventHandler);
        }

        public void AddUnitsBySources(IEnumerable<UserSourceDocument> functions, IEnumerable<UserSourceDocument> functionBlocks)
        {
            // The using declaration disposes the combined registration when the method returns, so
            // the handlers are registered while AddBySources raises FunctionAdded and
            // FunctionBlockAdded events.
            using var _ = DomainEvents.RegisterHandler<FunctionAdded>(_functionAddedHandler.Handle)
                .Union(DomainEvents.RegisterHandler<FunctionBlockAdded>(_functionBlockAddedHandler.Handle));

            _addCompilationUnitService.AddBySources(functions, functionBlocks);
        }

        public void RemoveUnit(string fileName, IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            // RemoveLocalUnit also takes the unit's name out of the environment scope; a file with
            // no stored unit throws here, before its source document is removed.
            var removedUnit = RemoveLocalUnit(fileName) ?? throw new InvalidOperationException();
            _sourceDocumentRepo.RemoveByFileId(fileName);
            // Dependents receive the removed unit and the caller's handler; clearing the builder
            // cache afterwards makes the next CompileProgram recompile instead of returning the
            // program built before the removal.
            _updateDependentUnitsService.UpdateUnit(removedUnit, unitUpdatedEventHandler);
            this._programBuilder.ClearCache();

        }

        public IEnumerable<ICompilationUnit> UpdateSources(IEnumerable<string> sourceFilesIds)
        {
            // Unit types are looked up before removal, because after RemoveLocalUnit the
            // repository no longer holds them and FromTree needs each type to rebuild the unit; an
            // id without a stored unit throws, and a repeated id makes ToDictionary throw.
            var sources = sourceFilesIds.Select((id) => this._sourceDocumentRepo.LoadByFileId(id)).ToArray();
            var idsWithTypes = sources
                .Select(item => this._unitsRepository.LoadBySourceFileId(item.FileId) ?? throw new InvalidOperationException())
                .ToDictionary(item => item.SourceFileId, item => item.Type);

            // Old units and their scope names are removed first, so parsing and analysis run with
            // none of these files' previous units in the repository or the environment scope.
            foreach (var id in sources.Select(item => item.FileId))
            {
                this.RemoveLocalUnit(id);
            }

            // ToArray forces the deferred Parse so each file is parsed once; sorting by
            // SourceFileId means units are rebuilt, stored and returned in id order, not input
            // order.
            var declarations = this._programBuilder.Parse(sources)
                .OrderBy(tree => tree.SourceFileId)
                .ToArray();

            // All trees are analysed together before any unit is built from them.
            _programBuilder.Analyze(declarations);


            var result = new List<ICompilationUnit>();
            foreach (var declaration in declarations)
            {
                // A parsed tree whose SourceFileId was not among the looked-up ids throws.
                if (!idsWithTypes.TryGetValue(declaration.SourceFileId, out var type))
                {
                    throw new InvalidOperationException();
                }

                var unit = CompilationUnit.FromTree(declaration, this._symbolAnalizer.SelectSymbolsFromTree(declaration), type);
                this._analyseNameOverlappingErrorExistance.AnalyseUnit(unit);
                this._unitsRepository.Store(unit);
                // The update event is raised through DomainEvents with deferred creation, whereas
                // UpdateUnit calls the caller's handler directly.
                DomainEvents.RaiseWithDeferredCreation(() => new CompilationUnitUpdatedEvent(unit.SourceFileId));
                result.Add(unit);
            }

            return result;
        }

        public InitializeProgramResponce InitialiseBySources(
            IEnumerable<UserSourceDocument> functions,
            IEnumerable<UserSourceDocument> functionBlocks,
            IEnumerable<UserSourceDocument> systemFunctionBlocks,
            IEnumerable<UserSourceDocument> systemFunctions)
        {
            // The request takes systemFunctions after the module environment, not in this method's
            // parameter order.
            return this._initializeProgramService.Initialize(new InitializeProgramRequest(functions, functionBlocks, systemFunctionBlocks, this._moduleEnvironment, systemFunctions));
        }

        public async Task<CompilationUnit> UpdateUnit(
            string sourceFile,
            string source,
            IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler,
            CancellationToken token = default)
        {
            // The stored unit supplies the environment for building the new tree, and its Type
            // carries over to the rebuilt unit; a file without a stored unit throws.
            var originalUnit = this._unitsRepository.LoadBySourceFileId(sourceFile) ?? throw new InvalidOperationException();
            var previousUnitType = originalUnit.Type;
            var tree = await this._programBuilder.BuildSyntaxTree(source, sourceFile, originalUnit.Environment, token);
            var updatedUnit = CompilationUnit.FromTree(tree, _symbolAnalizer.SelectSymbolsFromTree(tree), previousUnitType);

            // Rule errors are attached before the name-overlap analysis and before the unit is
            // stored.
            updatedUnit.AddErrors(this._enforceCompilationUnitRules.EnforceTo(updatedUnit));

            this._analyseNameOverlappingErrorExistance.AnalyseUnit(updatedUnit);

            this._unitsRepository.Store(updatedUnit);

            // Names are compared ignoring case, so changing Foo to FOO is not a rename: no scope
            // entry is removed and the handler gets a plain update event.
            var unitRenamed = !updatedUnit.Name.Equals(originalUnit.Name, StringComparison.OrdinalIgnoreCase);

            if (unitRenamed)
            {
                // On either branch the handler receives one CompilationUnitUpdatedEvent for this
                // unit; on a rename the old name leaves the scope first.
                this.OnUnitNameChanged(newUnit: updatedUnit, oldUnit: originalUnit, unitUpdatedEventHandler);
            }
            else
            {
                unitUpdatedEventHandler.Handle(new CompilationUnitUpdatedEvent(updatedUnit.SourceFileId));
            }

            // A changed signature affects the scope here only when the unit was also renamed.
            if (!updatedUnit.AreSignaturesEquivalent(originalUnit))
            {
                if (unitRenamed)
                {
                    this._moduleEnvironment.RemoveUnitFromScope(originalUnit.Name);
                }
            }

            // Dependents are updated from the original unit after the updated unit is already
            // stored in the repository.
            _updateDependentUnitsService.UpdateUnit(originalUnit, unitUpdatedEventHandler);

            return updatedUnit;
        }

        public CompilationResult CompileProgram()
        {
            // Returns the cached networks with no errors when a compiled program is cached,
            // otherwise compiles now.
            return this._programBuilder.CompileProgram();
        }

        public IEnumerable<CodeAction> GetActionsForUnit(string sourceFile, int offset, int selectionLength)
        {
            // The service takes offset and selection length before the file, unlike this method.
            return this._collectEditorContextMenuService.CollectByCaretPosition(offset, selectionLength, sourceFile);
        }

        /// <summary>
        /// Collects errors from all stored units on each access.
        /// </summary>
        public IEnumerable<ProgramError> Errors => this._unitsRepository.LoadAll().SelectMany(u => u.Errors);

        private void OnUnitNameChanged(CompilationUnit newUnit, CompilationUnit oldUnit, IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
        {
            this._moduleEnvironment.RemoveUnitFromScope(oldUnit.Name);
            unitUpdatedEventHandler.Handle(new CompilationUnitUpdatedEvent(newUnit.SourceFileId));
        }

        /// <summary>
        /// Returns null without touching the scope when no unit is stored for the file; RemoveUnit
        /// and UpdateUnit's callers treat that differently, RemoveUnit by throwing and
        /// UpdateSources by ignoring it.
        /// </summary>
        private CompilationUnit RemoveLocalUnit(string sourceFile)
        {
            var removedUnit = this._unitsRepository.RemoveBySourceFileId(sourceFile);

            if (removedUnit != null)
            {
                this._moduleEnvironment.RemoveUnitFromScope(removedUnit.Name);
            }

            return removedUnit;
        }
    }
}
