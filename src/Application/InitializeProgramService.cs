/*
 * Rebuilds the program model from the documents in a request and replaces whatever an earlier call
 * built. User functions and function blocks are parsed and system ones are initialized, then all
 * trees are analyzed together before each becomes a compilation unit. Names are checked across all
 * units, units and documents are stored, and only then are declarations and unit rules checked.
 * Each system unit publishes a creation event, and the response describes user units only.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.SyntaxTree;
using CommandProcessor;
using STContext.Messages.Events;

namespace Jalmenex.STLanguage.Application;

public class InitializeProgramService : IInitializeProgramService
{
    private readonly Domain.Compilation.IUnitRepository _unitsRepository;
    private readonly IProgramBuilder _programBuilder;
    private readonly SymbolAnalyzer _symbolAnalyzer;
    private readonly IEnforceCompilationUnitRules _enforceCompilationUnitRules;
    private readonly AnalyseNameOverlappingErrorExistanceService _analyseNameOverlappingErrorExistance;
    private readonly ISourceDocumentRepository _sourceDocumentRepo;
    private readonly IEventAggregator _eventAggregator;
    private readonly IInitializeSystemComponentsService _initializeSystemComponentsService;

    public InitializeProgramService(Domain.Compilation.IUnitRepository unitRepo, IProgramBuilder programBuilder, SymbolAnalyzer symbolAnalyzer,
        ISourceDocumentRepository sourceDocumentRepo, IEventAggregator eventAggregator, IInitializeSystemComponentsService initializeSystemComponentsService)
    {
        this._unitsRepository = unitRepo;
        this._programBuilder = programBuilder;
        this._symbolAnalyzer = symbolAnalyzer;
        this._sourceDocumentRepo = sourceDocumentRepo;
        this._eventAggregator = eventAggregator;
        // These rules get the same repository that Initialize fills. EnforceTo is called only
        // after every unit is stored, so by then that repository is populated.
        this._enforceCompilationUnitRules =
            new OrCompilationUnitRules(new IEnforceCompilationUnitRules[]
            {
                new DetectRecursionService(unitRepo),
                new DetectInvalidFbInvocationNestingService(unitRepo, 8)
            });
        // The name check runs while the repository is still empty after Clear, so it receives the
        // full unit list as its argument.
        this._analyseNameOverlappingErrorExistance = new AnalyseNameOverlappingErrorExistanceService(new UniqueUnitNameSpecification(unitRepo));
        this._initializeSystemComponentsService = initializeSystemComponentsService;
    }

    public BoundaryObjects.InitializeProgramResponce Initialize(BoundaryObjects.InitializeProgramRequest request)
    {
        // Each call is a full rebuild: units, the module environment's user units and documents
        // from an earlier call are removed before anything is parsed.
        _unitsRepository.Clear();
        request.ModuleEnvironment.RemoveAllUserUnits();
        _sourceDocumentRepo.Clear();

        // The trees are materialized once because they are enumerated again for analysis and unit
        // creation. A lazy sequence could parse again on each pass.
        var functions = _programBuilder.Parse(request.Functions).ToList();
        var functionBlocks = _programBuilder.Parse(request.FunctionBlocks).ToList();

        // Copied to an array because each system sequence is read twice: here for initialization,
        // and later when documents are stored.
        UserSourceDocument[] systemFunctionBlocks = request.SystemFunctionBlocks.ToArray();

        var initSystemFbBlocks = _initializeSystemComponentsService.InitializeFunctionBlocks(systemFunctionBlocks).ToArray();

        UserSourceDocument[] systemFunctions = request.SystemFunctions.ToArray();

        var initSystemFunctions = _initializeSystemComponentsService.InitializeFunctions(systemFunctions).ToArray();

        // Runs one analysis pass over user and system trees together, and finishes before symbols
        // are selected from any tree below.
        _programBuilder.Analyze(functions.Concat(functionBlocks).Concat(initSystemFbBlocks).Concat(initSystemFunctions));

        var functionUnits = functions.Select(item => CompilationUnit.FromTree(item, _symbolAnalyzer.SelectSymbolsFromTree(item), UnitType.Function)).ToArray();
        var functionBlockUnits = functionBlocks.Select(item => CompilationUnit.FromTree(item, _symbolAnalyzer.SelectSymbolsFromTree(item), UnitType.FunctionBlock)).ToArray();
        var systemFunctionBlockUnits = initSystemFbBlocks.Select(item => CompilationUnit.AsSystemFunctionBlock(item, _symbolAnalyzer.SelectSymbolsFromTree(item))).ToList();
        var systemFunctionUnits = initSystemFunctions.Select(item => CompilationUnit.AsSystemFunction(item, _symbolAnalyzer.SelectSymbolsFromTree(item))).ToList();
        // The order is user functions, user function blocks, system function blocks, then system
        // functions, and the store and check loops follow it.
        var allUnits = functionUnits.Concat(functionBlockUnits).Concat(systemFunctionBlockUnits).Concat(systemFunctionUnits).ToList();

        _analyseNameOverlappingErrorExistance.Analyse(allUnits);

        foreach (var unit in allUnits)
        {
            _unitsRepository.Store(unit);
        }

        // Stores the raw request documents, system ones included, rather than the initialized
        // trees produced from them.
        foreach (var doc in request.Functions.Concat(request.FunctionBlocks).Concat(systemFunctionBlocks).Concat(systemFunctions))
        {
            _sourceDocumentRepo.Store(doc);
        }

        // Runs as a separate pass after storing, so rules that hold the repository can reach every
        // unit and not only those stored before this one.
        foreach (var unit in allUnits)
        {
            unit.CheckDeclaration();
            unit.AddErrors(_enforceCompilationUnitRules.EnforceTo(unit));
        }

        systemFunctionBlockUnits.ForEach(item =>
        {
            // A missing template yields empty documentation instead of null, so an event is still
            // published for every system function block.
            _eventAggregator.Publish(new SystemFunctionBlockCreatedEvent(Translator.ToFunctionBlock(item, item.Environment.GetFunctionBlockTemplate(item.Name)?.Documentation ?? Domain.Documentation.FunctionBlockDocumentation.AsEmpty())));
        });

        systemFunctionUnits.ForEach(item =>
        {
            _eventAggregator.Publish(new SystemFunctionCreatedEvent(Translator.ToFunction(item, item.Environment.GetFunction(item.Name)?.Documentation ?? Domain.Documentation.FunctionDocumentation.Empty)));
        });

        // Returns six parallel sequences. The first three are ids, documentation and
        // input-then-output parameters for user functions; the last three are the same for user
        // function blocks, each in unit order.
        return new BoundaryObjects.InitializeProgramResponce(functionUnits.Select(item => item.SourceFileId),
            functionUnits.Select(unit => unit.Environment.GetFunction(unit.Name)?.Documentation ?? Domain.Documentation.FunctionDocumentation.Empty),
                functionUnits.Select(item => item.Inputs.Concat(item.Outputs).ToArray()),
            functionBlockUnits.Select(item => item.SourceFileId), 
            functionBlockUnits.Select(GetFunctionBlockDocumentation),
                functionBlockUnits.Select(item => item.Inputs.Concat(item.Outputs).ToArray()));

        // Applies the same empty-documentation fallback as the event step, here for user function
        // blocks.
        static Domain.Documentation.FunctionBlockDocumentation GetFunctionBlockDocumentation(CompilationUnit unit)
        {
            return unit.Environment.GetFunctionBlockTemplate(unit.Name)?.Documentation ?? Domain.Documentation.FunctionBlockDocumentation.AsEmpty();
        }
    }
}
