/*
 * Base for simulated function variables whose raw value is a single uint. Reals keep their float
 * bits in that uint, bools map to 0 or 1, and all other types pass through unchanged. An array
 * uses its element type. Subclasses handle reset to default or user value and unfixing.
 */
using System;
using DomainTemplates;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Simulation;

public abstract class BaseSimulationFunctionVariable : Entity<VariableName>
{
    public VariableName FullName { get; }
    public StType Type { get; }
    protected BaseSimulationFunctionVariable(VariableName name, StType type)
    {
        FullName = name;
        Type = type;
    }

    public string GetUniqueAttributeAsString()
    {
        // Both parts are lowercased, so "Main.Counter" and "main.COUNTER" give the same key.
        return FullName.ParentName.ToLower() + "." + FullName.Name.ToLower();
    }

    protected object FromSimulationValue(uint value)
    {
        object ConvertValueToObject(StType? type) => type switch
        {
            { } when type == StType.Bool => value != 0,
            { } when type == StType.Real => BitConverter.ToSingle(BitConverter.GetBytes(value), 0),
            _ => value
        };
        
        return (Type is ArrayType arrayType) ? ConvertValueToObject(arrayType.ElementType) : ConvertValueToObject(Type);
    }

    protected uint ToSimulationValue(object value)
    {
        uint ConvertValueToUint(StType? type) => type switch
        {
            { } when type == StType.Bool => Convert.ToUInt32((bool) value),
            { } when type == StType.Real => BitConverter.ToUInt32(BitConverter.GetBytes((float) value), 0),
            _ => (uint) value
        };
        
        return (Type is ArrayType arrayType) ? ConvertValueToUint(arrayType.ElementType) : ConvertValueToUint(Type);
    }

    public abstract void ResetValueToDefault();
    public abstract void ResetToUserValue();
    public abstract void UnfixValue();
}
