// Stand-in for the outside message contracts STContext.Messages, which no registry serves.
// Written from the calls in src/: plain data holders with the constructors and getters that src/ and its caller use.
namespace STContext.Messages;

public enum DataType { Undefined, Int, Real, Bool, Time, DateTime }

public record ArrayRange(int Start, int End);
public record UnitPinMetaData(string Description);

public record Input(DataType Type, string Name, UnitPinMetaData MetaData);
public record InputAsArray(DataType ElementType, string Name, UnitPinMetaData MetaData, IEnumerable<ArrayRange> Ranges)
    : Input(ElementType, Name, MetaData);
public record Output(DataType Type, string Name);
public record OutputAsArray(DataType ElementType, string Name, IEnumerable<ArrayRange> Ranges) : Output(ElementType, Name);

public record FunctionBlockInput(DataType Type, string Name, int VariableIndex, UnitPinMetaData MetaData);
public record FunctionBlockInputAsArray(DataType ElementType, string Name, int VariableIndex, UnitPinMetaData MetaData, IEnumerable<ArrayRange> Ranges)
    : FunctionBlockInput(ElementType, Name, VariableIndex, MetaData);
public record FunctionBlockOutput(DataType Type, string Name, int VariableIndex);
public record FunctionBlockOutputAsArray(DataType ElementType, string Name, int VariableIndex, IEnumerable<ArrayRange> Ranges)
    : FunctionBlockOutput(ElementType, Name, VariableIndex);

public record Variable(DataType Type, string Name, byte[]? DefaultValue);
public record VariableAsArray(DataType ElementType, string Name, byte[]? DefaultValue, IEnumerable<ArrayRange> Ranges)
    : Variable(ElementType, Name, DefaultValue);
public record VaraibleAsFunctionBlockInstance(DataType Type, string Name, string FunctionBlockTypeName) : Variable(Type, Name, null);

public record FunctionDocumentation(Guid UniqueId, string Description, string Author, string GroupName, string OutputDescription,
    IEnumerable<string> PinNames, IEnumerable<string> PinDescriptions, string? Password);
public record FunctionBlockDocumentation(Guid UniqueId, string Description, string Author, string GroupName,
    string[] PinNames, string[] PinDescriptions, string? Password);

public record Function(Guid UniqueId, IEnumerable<Input> Inputs, Output Output, string Name, FunctionDocumentation Documentation);
public record FunctionBlockTemplate(Guid UniqueId, IEnumerable<FunctionBlockInput> Inputs, IEnumerable<Variable> GlobalVariables,
    IEnumerable<FunctionBlockOutput> Outputs, string Name, FunctionBlockDocumentation Documentation);

public record CompiledProgramNetwork(Guid SourceFileId, byte[] Code, int NetworkNumber, int StackSize);
public record CompilationUnitUsage(Guid SourceFileId, int Line, int Column, string Text, int Length);

/// <summary>Stack of 4-byte slots: the result slot, then the arguments.</summary>
public record SimulateFunctionRequest(string SourceFileId, IEnumerable<byte> Stack, uint CurrentTime, DateTime CurrentDateTime);
public record SimulateFunctionResponse(IReadOnlyCollection<byte> Result);

public record SimulationVariable(int VariableIndex, int FunctionBlockId, byte[] Value, int ElementTypeSize, string SourceFileId);
public record SimulateFunctionBlockRequest(string SourceFileId, IEnumerable<SimulationVariable> Variables, uint CurrentTime,
    DateTime CurrentDateTime, int FunctionBlockInstanceId);
public record SimulateFunctionBlockResponse(IReadOnlyCollection<SimulationVariable> Variables);
