/*
 * Function array variable that keeps four parallel views of each element: the raw 32-bit value the
 * program reads and writes, the displayed value, the value the user last entered, and the default
 * from creation. Program writes go through SetValueByIndex and skip pinned elements, while user
 * entries through SetUserValueByIndex always apply. The reset methods copy defaults or user values
 * back and rebuild the raw values with the base conversions.
 */
using Jalmenex.STLanguage.Properties;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Simulation;

public sealed class SimulationFunctionArrayVariable : BaseSimulationFunctionVariable
{
    /// <summary>
    /// Not readonly, because ResetValueToDefault and the DisplayedValues setter replace it with a
    /// freshly converted array.
    /// </summary>
    private uint[] _values;
    private readonly object[] _displayedValues;
    private readonly object[] _userValues;
    private readonly object[] _defaultValues;
    private readonly bool[] _isFixed;

    public object[] DisplayedValues
    {
        get => _displayedValues;
        // Copies into the existing displayed array rather than replacing it, then recomputes every
        // raw value from the displayed objects.
        private set 
        {
            Array.Copy(value, _displayedValues, value.Length);
            _values = _displayedValues.Select(ToSimulationValue).ToArray();
        }
    }
    /// <summary>
    /// The input array is copied, so later changes by the caller do not reach this variable;
    /// defaults are derived from the raw values and then copied into the displayed and user values.
    /// </summary>
    public SimulationFunctionArrayVariable(VariableName name, StType type, uint[] values) : base(name, type)
    {
        if (values == null)
        {
            throw new ArgumentException("values");
        }
        
        _values = new uint[values.Length];
        Array.Copy(values, _values, values.Length);
        _isFixed = new bool[values.Length];

        _defaultValues = _values.Select(FromSimulationValue).ToArray();
        
        _displayedValues = new object[_defaultValues.Length];
        Array.Copy(_defaultValues, _displayedValues, _defaultValues.Length);
        
        _userValues = new object[_defaultValues.Length];
        Array.Copy(_defaultValues, _userValues, _defaultValues.Length);
    }
    
    /// <summary>
    /// Defaults come from the given objects after REAL normalisation, and the raw values are then
    /// derived from those defaults.
    /// </summary>
    public SimulationFunctionArrayVariable(VariableName name, StType type, object[] values) : base(name, type)
    {
        _defaultValues = ConvertValuesToSameType(values) ?? throw new ArgumentException("values");
        
        _displayedValues = new object[_defaultValues.Length];
        Array.Copy(_defaultValues, _displayedValues, _defaultValues.Length);

        _userValues = new object[_defaultValues.Length];
        Array.Copy(_defaultValues, _userValues, _defaultValues.Length);

        _isFixed = new bool[values.Length];
        _values = _defaultValues.Select(ToSimulationValue).ToArray();
    }
    
    /// <summary>
    /// For arrays with REAL elements, a uint entry becomes the float of the same number (3u becomes
    /// 3.0f), not a bit reinterpretation; other entries and other element types are copied
    /// unchanged.
    /// </summary>
    private object[] ConvertValuesToSameType(object[] values)
    {
        object[] convertedObjects = new object[values.Length];
        if (Type is ArrayType arrayType && arrayType.ElementType == StType.Real)
        {
            for (int index = 0; index < values.Length; index++)
            {
                if (values[index] is uint uintValue)
                {
                    convertedObjects[index] = (float)uintValue;
                }
                else
                {
                    convertedObjects[index] = values[index];
                }
            }
        }
        else
        {
            Array.Copy(values, convertedObjects, values.Length);
        }

        return convertedObjects;
    }

    public uint GetValueByIndex(int index)
    {
        if (index < 0 || index >= _values.Length)
        {
            throw new SimulationException(Resources.SimulationError_WrongArrayIndex);
        }

        return _values[index];
    }

    /// <summary>
    /// A pinned element ignores the write without error, so the running program cannot change it;
    /// otherwise both the raw and the displayed value are updated.
    /// </summary>
    public void SetValueByIndex(int index, uint value)
    {
        if (index < 0 || index >= _values.Length)
        {
            throw new SimulationException(Resources.SimulationError_WrongArrayIndex);
        }

        if (_isFixed[index])
        {
            return;
        }
        
        _values[index] = value;
        _displayedValues[index] = FromSimulationValue(value);
    }

    public void UpdateValueFixationByIndex(int index, bool isFixed)
    {
        if (index < 0 || index >= _isFixed.Length)
        {
            throw new SimulationException(Resources.SimulationError_WrongArrayIndex);
        }

        _isFixed[index] = isFixed;
    }

    /// <summary>
    /// Does not check pinning, so a user value overrides a pinned element too; it also becomes the
    /// value that ResetToUserValue later restores.
    /// </summary>
    public void SetUserValueByIndex(object value, int elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= _values.Length)
        {
            throw new SimulationException(Resources.SimulationError_WrongArrayIndex);
        }

        _userValues[elementIndex] = value;
        _displayedValues[elementIndex] = value;
        _values[elementIndex] = ToSimulationValue(value);
    }

    /// <summary>
    /// Pin flags are left as they are; only the values are restored.
    /// </summary>
    public override void ResetValueToDefault()
    {
        Array.Copy(_defaultValues, _displayedValues, _defaultValues.Length);
        Array.Copy(_defaultValues, _userValues, _defaultValues.Length);
        _values = _displayedValues.Select(ToSimulationValue).ToArray();
    }

    public override void ResetToUserValue()
    {
        DisplayedValues = _userValues;
    }

    public override void UnfixValue()
    {
        for (int index = 0; index < _isFixed.Length; index++)
        {
            _isFixed[index] = false;
        }
    }

    protected override VariableName GetUniqueAttribute()
    {
        return FullName;
    }
}
