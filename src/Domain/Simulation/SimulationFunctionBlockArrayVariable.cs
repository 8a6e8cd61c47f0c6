/*
 * Function-block array variable stored as a flat byte buffer with a given number of bytes per
 * element, alongside a displayed object and a pin flag for each element. Whole-array transfers
 * move the buffer through the simulator stack as 32-bit words, and single-element reads and writes
 * push or pop one word per element. Elements shorter than four bytes are padded with zeros. The
 * Values and DisplayedValues setters keep the two representations in step, but the per-element
 * update methods write both sides directly and leave the setters alone.
 */
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Simulation;

public class SimulationFunctionBlockArrayVariable : BaseSimulationFunctionBlockVariable
{
    public const int DefaultElementTypeSize = 4;
    private readonly bool[] _isFixed;
    private readonly int _elementTypeSize;
    private readonly int _arraySize;
    
    /// <summary>
    /// When built from bytes, this is the constructor's array itself, not a copy.
    /// </summary>
    private byte[] _values;
    private readonly object[] _defaultValues;
    private object[] _displayedValues;

    /// <summary>
    /// Assigning through this setter recomputes all displayed values; writing into the returned
    /// array in place does not.
    /// </summary>
    protected byte[] Values
    {
        get => _values;
        private set
        {
            _values = value;
            _displayedValues = ConvertToDisplayValue(value);
        }
    }
    
    public object[] DisplayedValues 
    { 
        get => _displayedValues;
        private set
        {
            _displayedValues = value;
            _values = _displayedValues.SelectMany(ToSimulationValue).ToArray();
        }
    }

    public SimulationFunctionBlockArrayVariable(byte[] value, FbVariableIdentificator identifier, ArrayType arrayType, VariableName name, string sourceFileId, int elementTypeSize) : base(identifier, arrayType, name, sourceFileId)
    {
        // Uses integer division: 20 bytes with element size 4 gives 5 elements, which must equal
        // the declared length.
        if (arrayType.GetLength() != value.Length / elementTypeSize)
        {
            throw new SimulationException(Properties.Resources.SimulationError_WrongVariableValueSize);
        }
        _values = value;
        _elementTypeSize = elementTypeSize;
        _arraySize = value.Length / elementTypeSize;
        _isFixed = new bool[_arraySize];
        // When built from bytes, the defaults are the initial values, one per element.
        _defaultValues = ConvertToDisplayValue(value);
        _displayedValues = ConvertToDisplayValue(value);
    }
    
    public SimulationFunctionBlockArrayVariable(object[] values, FbVariableIdentificator identifier, ArrayType arrayType, VariableName name, string sourceFileId, int elementTypeSize) : base(identifier, arrayType, name, sourceFileId)
    {
        if (arrayType.GetLength() != values.Length)
        {
            throw new SimulationException(Properties.Resources.SimulationError_WrongVariableValueSize);
        }
        _elementTypeSize = elementTypeSize;
        _arraySize = values.Length;
        _isFixed = new bool[_arraySize];
        
        // The same array serves as the defaults, and the displayed values are a separate copy, so
        // later edits to the displayed entries leave the defaults unchanged.
        object[] convertedValues = ConvertValuesToSameType(values);
        _defaultValues = convertedValues;

        _displayedValues = new object[_defaultValues.Length];
        Array.Copy(_defaultValues, _displayedValues, _defaultValues.Length);

        _values = convertedValues.SelectMany(ToSimulationValue).ToArray();
    }
    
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

    /// <summary>
    /// Each element slice is zero-padded to a multiple of 4 bytes before conversion, e.g. a 2-byte
    /// element 01 00 becomes 01 00 00 00.
    /// </summary>
    private object[] ConvertToDisplayValue(IReadOnlyCollection<byte> bytes)
    {
        List<object> displayValues = new List<object>();
        for (int index = 0; index < bytes.Count; index += _elementTypeSize)
        {
            byte[] elementBytes = ComplementBytesToSize(bytes.Skip(index).Take(_elementTypeSize), 4).ToArray();
            displayValues.Add(FromSimulationValue(elementBytes));
        }

        return displayValues.ToArray();
    }

    public override void PushValueToStack(SimulatorStack stack)
    {
        // Pads the buffer to whole words and pushes them from the last word to the first, so word
        // 0 ends on top; a 12-byte buffer pushes the words starting at bytes 8, 4, then 0.
        byte[] bytes = ComplementBytesToSize(Values, 4).ToArray();
        for (int start = bytes.Length - 4; start > -1; start -= 4)
        {
            byte[] valueBytes = bytes.Skip(start).Take(4).ToArray();
            stack.Push(new SimulationStackConstant(BitConverter.ToUInt32(valueBytes, 0)));
        }
    }

    public override void UpdateValueFromStack(SimulationEnvironment environment)
    {
        int byteCount = Values.Length;
        // Rounds the word count up, so 6 bytes need 2 pops; word 0 is popped first, matching the
        // order of PushValueToStack.
        int wordCount = byteCount % 4 == 0 ? byteCount / 4 : byteCount / 4 + 1;
        List<byte> bytes = new List<byte>();
        for (int index = 0; index < wordCount; index++)
        {
            bytes.AddRange(BitConverter.GetBytes(environment.Stack.PopValue(environment)));
        }

        // A pinned element keeps its previous bytes, but its stack words are still popped so the
        // stack stays balanced; the padding of the last word is dropped. Assigning through the
        // setter also rebuilds the displayed values.
        Values = bytes.Take(byteCount).Select((item, index) => _isFixed[index / _elementTypeSize] ? _values[index] : item).ToArray();
    }

    public override byte[] GetValue()
    {
        // Returns a copy, so callers cannot change the internal buffer.
        return (byte[])_values.Clone();
    }

    /// <summary>
    /// Makes a copy of the defaults the displayed array and rebuilds the byte buffer from it, so
    /// later edits leave the defaults unchanged; pin flags are left unchanged.
    /// </summary>
    public override void ResetValueToDefault()
    {
        DisplayedValues = (object[])_defaultValues.Clone();
    }

    public override void UnfixValue()
    {
        for (int index = 0; index < _isFixed.Length; index++)
        {
            _isFixed[index] = false;
        }
    }

    /// <summary>
    /// Reads one element's bytes, pads them to 4 and pushes them as a single 32-bit word.
    /// </summary>
    public void PushValueToStackByIndex(SimulatorStack stack, int elementIndex)
    {
        CheckIfIndexIsOutOfRange(elementIndex);

        uint value = BitConverter.ToUInt32(ComplementBytesToSize(Values
            .Skip(elementIndex * _elementTypeSize)
            .Take(_elementTypeSize), 4)
            .ToArray());

        stack.Push(new SimulationStackConstant(value));
    }

    /// <summary>
    /// Expects the element index to be pushed before the value, since the value is popped first and
    /// the index second. Both are popped even when the element is pinned and the write is skipped.
    /// </summary>
    public void UpdateValueByIndex(SimulationEnvironment environment)
    {
        byte[] value = BitConverter.GetBytes(environment.Stack.PopValue(environment));
        int elementIndex = (int)environment.Stack.PopValue(environment);
        
        CheckIfIndexIsOutOfRange(elementIndex);
        if (_isFixed[elementIndex])
        {
            return;
        }

        int byteIndex = elementIndex * _elementTypeSize;
        // Copies the first element-size bytes of the popped word into the buffer in place, so the
        // Values setter does not run and the displayed entry is set separately.
        Buffer.BlockCopy(value, 0, Values, byteIndex, _elementTypeSize);
        _displayedValues[elementIndex] = FromSimulationValue(value);
    }

    public void FixValueByIndex(int elementIndex)
    {
        CheckIfIndexIsOutOfRange(elementIndex);

        _isFixed[elementIndex] = true;
    }

    public void UnfixValueByIndex(int elementIndex)
    {
        CheckIfIndexIsOutOfRange(elementIndex);

        _isFixed[elementIndex] = false;
    }

    /// <summary>
    /// User edit that ignores pinning; it writes the object to the displayed array and its
    /// converted bytes into the buffer.
    /// </summary>
    public void UpdateDisplayedValueByIndex(object value, int elementIndex)
    {
        CheckIfIndexIsOutOfRange(elementIndex);

        _displayedValues[elementIndex] = value;
        
        int byteIndex = elementIndex * _elementTypeSize;
        Buffer.BlockCopy(ToSimulationValue(value), 0, Values, byteIndex, _elementTypeSize);
    }

    public object GetDisplayedValueByIndex(int elementIndex)
    {
        CheckIfIndexIsOutOfRange(elementIndex);

        return _displayedValues[elementIndex];
    }

    private void CheckIfIndexIsOutOfRange(int elementIndex)
    {
        if (elementIndex < 0 || elementIndex >= _arraySize)
        {
            throw new SimulationException(Properties.Resources.SimulationError_WrongArrayIndex);
        }
    }

    /// <summary>
    /// Lazily yields the source, then zeros until the count is a multiple of size; an empty source
    /// yields nothing, and 6 bytes with size 4 gain 2 zeros.
    /// </summary>
    private static IEnumerable<byte> ComplementBytesToSize(IEnumerable<byte> source, int size)
    {
        int count = 0;
        foreach (byte item in source)
        {
            yield return item;
            count++;
        }

        while (count % size != 0)
        {
            yield return 0;
            count++;
        }
    }
}
