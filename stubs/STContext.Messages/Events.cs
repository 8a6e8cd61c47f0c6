// Stand-in for the outside message contracts STContext.Messages.Events, which no registry serves.
// Written from the calls in src/: plain data holders.
namespace STContext.Messages.Events;

public record FunctionChangedEvent(Function Function, IEnumerable<Guid>? InvokedFunctions);
public record FunctionBlockChangedEvent(FunctionBlockTemplate FunctionBlock, IEnumerable<Guid>? InvokedUnits);
public record SystemFunctionCreatedEvent(Function Function);
public record SystemFunctionBlockCreatedEvent(FunctionBlockTemplate FunctionBlock);
