// The editor's part: creates the library's classes and joins them as the hosting editor does.
// The caller's own parts (output adapter, event store, event aggregator, update handler) print what they receive.
using CommandProcessor;
using DomainTemplates;
using Jalmenex.STLanguage.Application;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Application.Compilation;
using Jalmenex.STLanguage.Application.Simulation;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Simulation;
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;
using Jalmenex.STLanguage.Infrastructure.Adapters;
using Jalmenex.STLanguage.Infrastructure.Adapters.Compilation;

namespace Jalmenex.STLanguage.Example;

/// <summary>
/// One Host instance can fill each outside role the library asks of its caller: output adapter,
/// event store, event aggregator and unit-update handler. The constructor passes this to the
/// library wherever such a role is needed. Every callback ends in Show.
/// </summary>
public sealed class Host : IOutputAdapter, IEventStore, IEventAggregator, IDomainEventHandler<CompilationUnitUpdatedEvent>
{
    /// <summary>
    /// Every message passed to Show, in arrival order, so a caller can inspect afterwards what the
    /// library reported. Host never clears it, so it grows with each notification.
    /// </summary>
    public readonly List<object> Received = new();
    private readonly TextWriter _log;

    public ProgramEnvironment Environment { get; }
    public CompilationUnitsRepository Units { get; }
    public SourceDocumentRepository Documents { get; }
    public ParseService ParseService { get; }
    public BuildSyntaxTreeService BuildSyntaxTreeService { get; }
    public ProgramBuilder ProgramBuilder { get; }
    public CompilationModule Module { get; }
    public SimulateFunctionService SimulateFunctionService { get; }
    public SimulateFunctionBlockService SimulateFunctionBlockService { get; }

    public Host(TextWriter? log = null)
    {
        // Without a writer, output goes to TextWriter.Null: messages are still kept in Received
        // but nothing is printed.
        _log = log ?? TextWriter.Null;
        // This one environment instance is handed to StaticAnalyzer, ProgramBuilder and
        // CompilationModule below.
        Environment = new ProgramEnvironment(ProgramEnvironment.Global);
        // The repository gets this Host as one of its outside roles. Units is then passed to most
        // of the services built below, so they all work on the same stored units.
        Units = new CompilationUnitsRepository(this);
        Documents = new SourceDocumentRepository();
        // Every rule of the static analysis that the library holds, as a container would register them.
        var rules = typeof(StaticAnalyzer).Assembly.GetTypes()
            .Where(t => typeof(IExpressionAnalizer).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
            .Select(t => (IExpressionAnalizer)Activator.CreateInstance(t, nonPublic: true)!);
        // rules is a deferred LINQ query, so the reflection scan and Activator.CreateInstance run
        // when rules is enumerated, and again on each enumeration, not here. nonPublic: true also
        // lets rules with a non-public parameterless constructor be created.
        var staticAnalyzer = new StaticAnalyzer(rules, Environment, Units);
        // ParseService, BuildSyntaxTreeService and the AnalizeSyntaxTreeService below all share
        // the one StaticAnalyzer.
        ParseService = new ParseService(staticAnalyzer);
        BuildSyntaxTreeService = new BuildSyntaxTreeService(staticAnalyzer);
        // This ProgramNetworkRepository is created here and handed to no other service.
        var compileProgramService = new CompileProgramService(new ProgramNetworkRepository(), Units);
        ProgramBuilder = new ProgramBuilder(Environment, compileProgramService, new AnalizeSyntaxTreeService(staticAnalyzer),
            BuildSyntaxTreeService, ParseService);
        // One name-overlap service is shared by the dependents updater, the unit adder and the
        // module, and its uniqueness specification reads the same Units.
        var nameOverlapping = new AnalyseNameOverlappingErrorExistanceService(new UniqueUnitNameSpecification(Units));
        var updateDependents = new UpdateDependentUnitsService(Units, ProgramBuilder, nameOverlapping);
        // The same SymbolAnalyzer goes to the unit adder, the initialiser and the module.
        var symbolAnalyzer = new SymbolAnalyzer();
        var addUnits = new AddCompilationUnitService(ProgramBuilder, Units, updateDependents, new GenerateUniqueUnitNameService(),
            nameOverlapping, Documents, symbolAnalyzer);
        var initialize = new InitializeProgramService(Units, ProgramBuilder, symbolAnalyzer, Documents, this,
            new InitializeSystemComponentsService(ParseService));
        // Program.cs drives everything through Module, with InitialiseBySources before
        // CompileProgram. Each argument must already exist, which fixes the order of construction
        // above.
        Module = new CompilationModule(Units, Documents, Environment, ProgramBuilder, nameOverlapping, updateDependents, addUnits,
            symbolAnalyzer, initialize, this, new CollectEditorContextMenuService(Units));
        // A single SimulateService is shared by the function and function block simulators.
        var simulateService = new SimulateService();
        SimulateFunctionService = new SimulateFunctionService(Units, ProgramBuilder, simulateService);
        SimulateFunctionBlockService = new SimulateFunctionBlockService(Units, ProgramBuilder, simulateService);
    }

    /// <summary>
    /// Records first, then writes; WriteLine prints the message's ToString().
    /// </summary>
    private void Show(object message)
    {
        Received.Add(message);
        _log.WriteLine(message);
    }

    /// <summary>
    /// Received holds what Translator.To returns, not the FunctionData itself.
    /// </summary>
    public void NotifyOnFunctionChanged(FunctionData functionData) => Show(Translator.To(functionData));

    public void NotifyOnFunctionBlockChanged(FunctionBlockData functionBlockData) => Show(Translator.To(functionBlockData));

    /// <summary>
    /// The aggregate argument is dropped; only the event is recorded and printed.
    /// </summary>
    public void AppendEventToStream(object aggregate, DomainEvent domainEvent) => Show(domainEvent);

    /// <summary>
    /// The ! only silences the compiler: a null message is added to Received as null and prints as
    /// an empty line.
    /// </summary>
    public void Publish<TMessage>(TMessage message) => Show(message!);

    public void Handle(CompilationUnitUpdatedEvent domainEvent) => Show(domainEvent);
}
