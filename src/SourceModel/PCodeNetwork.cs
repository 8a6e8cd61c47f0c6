/*
 * Holds the compiled bytecode for one program network, with its stack size and source file. It can
 * map a bytecode offset back to a source line. One constructor takes ready bytes. The other takes
 * operations, emits their bytes on demand and builds the offset-to-line map lazily on first
 * lookup. Offsets are byte positions in the concatenated output of the operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation.Operations;

namespace Jalmenex.STLanguage.SourceModel;

public record PCodeNetwork
{
    private readonly IReadOnlyList<Operation> _operations = Array.Empty<Operation>();
    private readonly ProgramNetwork _programNetwork;
    private readonly int _stackSize;
    private readonly string _sourceFile;
    private   byte[]? _code;
    private readonly Lazy<Dictionary<int, int>> _codeIndexToSourceLine;
    private readonly uint _firstProgramBodyCodeIndex;

    internal PCodeNetwork(
        ProgramNetwork network, byte[] code, int stackSize, string sourceFile)
    {
        _programNetwork = network;
        _code = code;
        _stackSize = stackSize;
        _sourceFile = sourceFile;
        _firstProgramBodyCodeIndex = 0;

        // Ready bytes carry no source lines, so every byte maps to -1, the line of operations
        // that have no source.
        _codeIndexToSourceLine = new Lazy<Dictionary<int, int>>(() => new Dictionary<int, int> { [0] = -1 });
    }

    internal PCodeNetwork(
        ProgramNetwork network, ProgramOperations operations, int stackSize, string sourceFile)
    {
        // This is the byte offset where the program body starts: the bytes emitted by the
        // operations before FirstProgramBodyOperationIndex. If those emit 2, 3 and 4 bytes, it is
        // 9.
        _firstProgramBodyCodeIndex = (uint)operations.Operations
            .Take(operations.FirstProgramBodyOperationIndex)
            .SelectMany((op) => op.Emit())
            .Count();
        _programNetwork = network;
        _operations = operations.Operations;
        _stackSize = stackSize;
        _sourceFile = sourceFile;
        
        _codeIndexToSourceLine = new Lazy<Dictionary<int, int>>(CreateCodeIndexToSourceLine);
    }

    public ProgramNetwork ProgramNetwork => _programNetwork;

    public int StackSize => _stackSize;

    public string SourceFile => _sourceFile;

    internal IReadOnlyList<Operation> Operations => _operations;

    public uint FirstProgramBodyCodeIndex => _firstProgramBodyCodeIndex;

    /// <summary>
    /// Each key is the byte offset where an operation starts, so keys are added in ascending order.
    /// An operation that emits no bytes shares its offset with the next one, and the later line
    /// overwrites the earlier.
    /// </summary>
    private Dictionary<int, int> CreateCodeIndexToSourceLine()
    {
        Dictionary<int, int> result = [];
        List<byte> allCode = [];

        foreach (Operation operation in Operations)
        {
            result[allCode.Count] = operation.SourceLine;
            allCode.AddRange(operation.Emit());
        }

        return result;
    }

    /// <summary>
    /// The bytes are built once and cached in _code; when ready bytes were given to the
    /// constructor, they are returned as they are.
    /// </summary>
    public byte[] Emit()
       => _code ?? (_code = Operations.SelectMany((op) => op.Emit()).ToArray());

    internal int GetSourceLineByByteCodeIndex(int byteCodeIndex)
    {
        int BinarySearch(int[] byteCodeIndexes, int index)
        {
            int min = 0;
            int max = byteCodeIndexes.Length - 1;

            while (min <= max)
            {
                int mid = (min + max) / 2;
                int compareResult = byteCodeIndexes[mid].CompareTo(index);

                if (compareResult == 0)
                    return _codeIndexToSourceLine.Value[byteCodeIndexes[mid]];

                if (compareResult < 0)
                {
                    min = mid + 1;
                }
                else
                {
                    max = mid - 1;
                }
            }

            // When there is no exact match, min stops at the first start offset above the index,
            // and stepping back gives the start of the operation that holds the byte. With keys 0,
            // 3 and 7 and index 5, min ends at 2 and steps back to key 3.
            if (min != 0)
                --min;

            return _codeIndexToSourceLine.Value[byteCodeIndexes[min]];
        }

        // An exact hit on an operation start is answered straight from the map, and the search
        // runs only for bytes inside an operation.
        if (!_codeIndexToSourceLine.Value.TryGetValue(byteCodeIndex, out int result))
        {
            return BinarySearch(_codeIndexToSourceLine.Value.Keys.ToArray(), byteCodeIndex);
        }

        return result;
    }
}
