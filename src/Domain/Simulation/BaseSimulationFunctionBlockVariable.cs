/*
 * Base for simulated variables of function block instances, keyed by instance id and variable
 * index. It converts between raw byte values and typed objects, using an array's element type in
 * place of the array type. Subclasses read and push values through the simulator stack and
 * environment, and reset or unfix them.
 */
using System;
using DomainTemplates;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Simulation;

public abstract class BaseSimulationFunctionBlockVariable : Entity<FbVariableIdentificator>
{
    public FbVariableIdentificator Identifier { get; init; }
    public VariableName Name { get; init; }
    public StType Type { get; init; }

    public string SourceFileId { get; init; }

    protected BaseSimulationFunctionBlockVariable(FbVariableIdentificator identifier, StType type,
        VariableName name, string sourceFileId)
    {
        Identifier = identifier;
        Name = name;
        Type = type;
        SourceFileId = sourceFileId;
    }

    public string GetUniqueAttributeAsString()
    {
        // Instance id first, then index, so instance 3, variable 7 gives "3.7".
        return $"{Identifier.FbInstanceId}.{Identifier.VariableIndex}";
    }

    protected override FbVariableIdentificator GetUniqueAttribute()
    {
        return Identifier;
    }

    protected object FromSimulationValue(byte[] value)
    {
        // Bool reads only the first byte; Real and every other type read four bytes, so the array
        // must hold at least four.
        object ConvertBytesToObject(StType? type) => type switch
        {
            { } when type == StType.Bool => BitConverter.ToBoolean(value, 0),
            { } when type == StType.Real => BitConverter.ToSingle(value, 0),
            _ => BitConverter.ToUInt32(value, 0)
        };

        return (Type is ArrayType arrayType) ? ConvertBytesToObject(arrayType.ElementType) : ConvertBytesToObject(Type);
    }

    protected byte[] ToSimulationValue(object value)
    {
        byte[] ConvertValueToBytes(StType? type) => type switch
        {
            { } when type == StType.Bool => BitConverter.GetBytes(Convert.ToUInt32((bool) value)),
            { } when type == StType.Real => BitConverter.GetBytes((float) value),
            _ => BitConverter.GetBytes((uint) value)
        };

        return (Type is ArrayType arrayType) ? ConvertValueToBytes(arrayType.ElementType) : ConvertValueToBytes(Type);
    }

    public abstract byte[] GetValue();
    public abstract void PushValueToStack(SimulatorStack stack);

    public abstract void UpdateValueFromStack(SimulationEnvironment environment);

    public abstract void ResetValueToDefault();
    public abstract void UnfixValue();
}
