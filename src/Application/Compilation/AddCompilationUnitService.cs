/*
 * Turns source text into stored compilation units for ST functions and function blocks, either one
 * freshly generated unit at a time or a batch of existing user documents. The single-unit path
 * generates default source from all stored document names, parses it, selects its symbols, records
 * name overlap errors, stores the unit, updates dependent units and finally stores the source
 * document. The batch path parses every function and function block first and analyzes all trees
 * in one call. It then stores each unit with its checks and its document, and dispatches one added
 * event per unit only after all are stored.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

namespace Jalmenex.STLanguage.Application.Compilation;

public class AddCompilationUnitService : IAddCompilationUnitService
{
    private readonly IProgramBuilder _programBuilder;
    private readonly IUnitRepository _unitsRepo;
    private readonly ISymbolAnalyzer _symbolAnalizer;
    private readonly IUpdateDependentUnitsService _updateDependentUnitsService;
    private readonly IGenerateCodeElementSourceService _generateCodeElementSourceService;
    private readonly IAnalyseNameOverlappingErrorExistanceService _analyseNameOverlappingErrorExistance;
    private readonly ISourceDocumentRepository _sourceDocumentRepo;
    private readonly IEnforceCompilationUnitRules _enforceCompilationUnitRules;

    public AddCompilationUnitService(
        IProgramBuilder programBuilder,
        IUnitRepository unitsRepo,
        IUpdateDependentUnitsService updateDependentUnitsService,
        IGenerateCodeElementSourceService generateCodeElementSourceService,
        IAnalyseNameOverlappingErrorExistanceService analyseNameOverlappingErrorExistance,
        ISourceDocumentRepository sourceDocumentRepo,
        ISymbolAnalyzer symbolAnalizer)
    {
        _programBuilder = programBuilder;
        _unitsRepo = unitsRepo;
        _updateDependentUnitsService = updateDependentUnitsService;
        _generateCodeElementSourceService = generateCodeElementSourceService;
        _analyseNameOverlappingErrorExistance = analyseNameOverlappingErrorExistance;
        _sourceDocumentRepo = sourceDocumentRepo;
        _symbolAnalizer = symbolAnalizer;
        // This is built here rather than injected. It combines a recursion check and a function
        // block invocation nesting check, and both read the unit repository.
        _enforceCompilationUnitRules = new OrCompilationUnitRules(new DetectRecursionService(unitsRepo),
            new DetectInvalidFbInvocationNestingService(unitsRepo, 8));
    }

    /// <summary>
    /// Adds the generated function through AddNew, then reloads the stored unit to read the
    /// function's documentation. It throws if the unit, the function in its environment, or the
    /// documentation is missing.
    /// </summary>
    public FunctionData AddNewFunction(string sourceFileId, 
        IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
    {
        var sourceCode = _generateCodeElementSourceService.GenerateFunctionSourceCode(
            _sourceDocumentRepo.LoadAllNames());
        var addingUnitResult = AddNew(
            sourceFileId, sourceCode, unitUpdatedEventHandler, UnitType.Function);
        // The unit is reloaded because AddNew returns only boundary data. The name from that
        // result is used to find the function in the unit's environment.
        var documentation = _unitsRepo.LoadBySourceFileId(sourceFileId)
            ?.Environment.GetFunction(addingUnitResult.Name)?.Documentation;
        if (documentation == null)
        {
            throw new InvalidOperationException();
        }

        return new FunctionData(addingUnitResult, documentation);
    }

    /// <summary>
    /// Same flow as AddNewFunction, but it looks up a function block template and its
    /// documentation.
    /// </summary>
    public FunctionBlockData AddNewFunctionBlock(string sourceFileId, 
        IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler)
    {
        var sourceCode = _generateCodeElementSourceService.GenerateFunctionBlockSourceCode(
            _sourceDocumentRepo.LoadAllNames());
        var addingUnitResult = AddNew(
            sourceFileId, sourceCode, unitUpdatedEventHandler, UnitType.FunctionBlock);
        var documentation = _unitsRepo.LoadBySourceFileId(sourceFileId)
            ?.Environment.GetFunctionBlockTemplate(addingUnitResult.Name)?.Documentation;
        if (documentation == null)
        {
            throw new InvalidOperationException();
        }

        return new FunctionBlockData(addingUnitResult, documentation);
    }

    public void AddBySources(IEnumerable<UserSourceDocument> functions, IEnumerable<UserSourceDocument> functionBlocks)
    {
        // Both sequences are materialized once because each is read twice: it is parsed below and
        // later searched per unit for the matching source document.
        var functionSources = functions.ToList();
        var functionBlockSources = functionBlocks.ToList();

        var functionTrees = _programBuilder.Parse(functionSources).ToList();
        var functionBlockTrees = _programBuilder.Parse(functionBlockSources).ToList();

        // Every tree from both kinds is analyzed in this one call before any unit is built, so
        // symbol selection below works on already analyzed trees.
        _programBuilder.Analyze(functionTrees.Concat(functionBlockTrees));

        var functionUnits = functionTrees.Select(
            tree => CompilationUnit.FromTree(tree, _symbolAnalizer.SelectSymbolsFromTree(tree),
                UnitType.Function)).ToList();

        var functionBlockUnits = functionBlockTrees.Select(
            tree => CompilationUnit.FromTree(tree, _symbolAnalizer.SelectSymbolsFromTree(tree), 
                UnitType.FunctionBlock)).ToList();

        // Checks run before Store, so the stored unit carries its name overlap, declaration and
        // rule errors.
        void StoreUnit(CompilationUnit unit)
        {
            _analyseNameOverlappingErrorExistance.AnalyseUnit(unit);

            unit.CheckDeclaration();
            unit.AddErrors(_enforceCompilationUnitRules.EnforceTo(unit));
            _unitsRepo.Store(unit);
        }

        // Events are only collected inside the loops and are dispatched once at the end. An
        // exception in either loop leaves earlier units and documents stored but dispatches no
        // event.
        var events = new List<DomainEvent>();
        foreach (var functionUnit in functionUnits)
        {
            // Matches on FileId ignoring case. No match or more than one match throws before this
            // unit or its document is stored.
            var source = functionSources.SingleOrDefault(document => 
                document.FileId.Equals(functionUnit.SourceFileId, StringComparison.OrdinalIgnoreCase)) 
                    ?? throw new InvalidOperationException();
            StoreUnit(functionUnit);
            _sourceDocumentRepo.Store(source);
            events.Add(new FunctionAdded(functionUnit.SourceFileId));
        }

        foreach (var functionBlockUnit in functionBlockUnits)
        {
            var source = functionBlockSources.SingleOrDefault(document => 
                document.FileId.Equals(functionBlockUnit.SourceFileId, StringComparison.OrdinalIgnoreCase)) 
                    ?? throw new InvalidOperationException();
            StoreUnit(functionBlockUnit);
            _sourceDocumentRepo.Store(source);
            events.Add(new FunctionBlockAdded(functionBlockUnit.SourceFileId));
        }

        DomainEvents.Dispatch(events);
    }

    /// <summary>
    /// Parses the generated source under the given file id, records name overlap errors, stores the
    /// unit and then has dependent units updated with the caller's handler. The source document,
    /// named after the unit, is stored last. The returned data copies the unit's name, inputs,
    /// outputs and global variables.
    /// </summary>
    private CompilationUnitData AddNew(string sourceFileId, string sourceCode, 
        IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler, UnitType type)
    {
        var tree = _programBuilder.BuildSyntaxTree(sourceCode, sourceFileId);
        var unit = CompilationUnit.FromTree(tree, _symbolAnalizer.SelectSymbolsFromTree(tree), type);

        _analyseNameOverlappingErrorExistance.AnalyseUnit(unit);

        _unitsRepo.Store(unit);

        _updateDependentUnitsService.UpdateUnit(unit, unitUpdatedEventHandler);

        _sourceDocumentRepo.Store(new UserSourceDocument(sourceCode, sourceFileId, unit.Name));
        
        return new CompilationUnitData(sourceFileId, sourceCode, unit.Name, unit.Inputs, unit.Outputs, unit.GlobalVariables);
    }
}
