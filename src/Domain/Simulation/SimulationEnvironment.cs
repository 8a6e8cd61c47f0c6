/*
 * Holds the execution state of one simulated program, identified by its source file. The state
 * covers the program counter, the current network, the call depth, the value stack, the stacks of
 * networks and function-block instances, and registries of function and function-block variables.
 * Code words are fetched from the compiled program at the program counter within the network
 * chosen by NetworkPointer. For a function network, InitializeFunctionVariables pushes one
 * placeholder cell per scalar variable or array element onto the value stack.
 * AddFunctionVariablesByNetworkNumber later pops them in reverse order into named variables,
 * expecting constants there by then, and RemoveVariablesByNetworkNumber drops those variables
 * again. Reset returns all state to its start and keeps only the main unit's variables.
 */
using Jalmenex.STLanguage.Backend.Environments;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Properties;
using StParser.Types;
using IFunction = Jalmenex.STLanguage.Domain.SyntaxTree.IFunction;

namespace Jalmenex.STLanguage.Domain.Simulation;

public sealed class SimulationEnvironment : Entity<string>
{
    private readonly CompiledProgramCode _code;
    /// <summary>
    /// Maps a network number to its unit name; read by GetCurrentUnitName and by Reset when it
    /// decides which variables belong to the main unit.
    /// </summary>
    private readonly IReadOnlyDictionary<int, string> _networkToUnitName;
    /// <summary>
    /// Function variables keyed by VariableName, which is built from a variable name and the name
    /// of the function that owns it.
    /// </summary>
    private readonly Dictionary<VariableName, BaseSimulationFunctionVariable> _variables;
    private readonly Dictionary<FbVariableIdentificator, BaseSimulationFunctionBlockVariable> _fbVariables;
    /// <summary>
    /// For each compiled function network, holds the function and its variables with their stack
    /// positions; every per-network lookup below throws SimulationException when the number is
    /// missing.
    /// </summary>
    private readonly IReadOnlyDictionary<int, NetworkLocatedFunction> _networkLocatedFunctions;
    
    /// <summary>
    /// Code index inside the network selected by NetworkPointer; GetCode, GetCode32 and
    /// GetCurrentSourceLine read from this position.
    /// </summary>
    public uint ProgramCounter { get; set; }
    
    public int NetworkPointer { get; set; }
    
    public uint CallDepth { get; set; }
    
    public SimulatorStack Stack { get; }
    
    public Stack<int> NetworksStack { get; }
    
    public Stack<int> FbInstancesStack { get; }

    public NetworkStepsCounter NetworkStepsCounter { get; }

    public string SourceFileId { get; }

    /// <summary>
    /// The two lookup dictionaries are kept by reference, not copied; the stacks, the step counter
    /// and both variable maps start empty.
    /// </summary>
    public SimulationEnvironment(CompiledProgramCode code, IReadOnlyDictionary<int, string> networkToUnitName,
        IReadOnlyDictionary<int, NetworkLocatedFunction> networkLocatedFunctions, string sourceFileId)
    {
        _code = code;
        _networkToUnitName = networkToUnitName;
        Stack = new SimulatorStack();
        NetworksStack = new Stack<int>();
        FbInstancesStack = new Stack<int>();
        NetworkStepsCounter = new NetworkStepsCounter();
        _variables = new Dictionary<VariableName, BaseSimulationFunctionVariable>();
        _fbVariables = new Dictionary<FbVariableIdentificator, BaseSimulationFunctionBlockVariable>();
        _networkLocatedFunctions = networkLocatedFunctions;
        SourceFileId = sourceFileId;
    }

    protected override string GetUniqueAttribute() => SourceFileId;

    /// <summary>
    /// Dictionary.Add throws ArgumentException if a variable with the same full name is already
    /// registered.
    /// </summary>
    public void AddVariable(BaseSimulationFunctionVariable variable)
    {
        _variables.Add(variable.FullName, variable);
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null when the name is unknown.
    /// </summary>
    public BaseSimulationFunctionVariable GetVariableByName(VariableName variableName)
    {
        return _variables.TryGetValue(variableName, out BaseSimulationFunctionVariable value) ? value : throw new InvalidOperationException();
    }

    public IEnumerable<BaseSimulationFunctionVariable> LoadAllFunctionVariables()
    {
        return _variables.Values;
    }

    /// <summary>
    /// Drops the variables created for one function network; names absent from the map are skipped,
    /// since Dictionary.Remove just returns false.
    /// </summary>
    public void RemoveVariablesByNetworkNumber(int networkNumber)
    {
        if (!_networkLocatedFunctions.TryGetValue(networkNumber, out NetworkLocatedFunction function))
        {
            throw new SimulationException(Resources.SimulationError_NetworkHasNotBeenCompiled.Format(networkNumber));
        }

        // Keys are rebuilt from each stack variable's name and the function's full name.
        IEnumerable<VariableName> variableNames = function.Variables.Select(variable => new VariableName(variable.Name, function.Function.Name));

        foreach (VariableName variableName in variableNames)
        {
            _variables.Remove(variableName);
        }
    }

    public void AddFunctionBlockVariable(BaseSimulationFunctionBlockVariable variable)
    {
        _fbVariables.Add(variable.Identifier, variable);
    }

    public BaseSimulationFunctionBlockVariable GetFbVariableByIdentifier(FbVariableIdentificator identifier)
    {
        return _fbVariables.TryGetValue(identifier, out BaseSimulationFunctionBlockVariable value) ? value : throw new InvalidOperationException();
    }

    public IEnumerable<BaseSimulationFunctionBlockVariable> LoadAllFbVariables()
    {
        return _fbVariables.Values;
    }

    /// <summary>
    /// The offset is added to ProgramCounter in long arithmetic and the sum is cast to uint, so
    /// offset 2 at counter 10 reads the 16-bit code at byte 12 of the current network.
    /// </summary>
    public ushort GetCode(int programCounterOffset)
    {
        return _code.GetCode((uint)(ProgramCounter + programCounterOffset), NetworkPointer);
    }

    /// <summary>
    /// Same addressing as GetCode, but reads a 32-bit value from the compiled code.
    /// </summary>
    public uint GetCode32(int programCounterOffset)
    {
        return _code.GetCode32((uint)(ProgramCounter + programCounterOffset), NetworkPointer);
    }

    public uint GetFirstProgramBodyIndex()
    {
        return _code.SelectNetwork(NetworkPointer).FirstProgramBodyCodeIndex;
    }

    public string GetSimulatedUnitSourceFileId()
    {
        return _code.SelectNetwork(NetworkPointer).SourceFile;
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException when the current network has no unit name.
    /// </summary>
    public string GetCurrentUnitName()
    {
        return _networkToUnitName[NetworkPointer];
    }

    /// <summary>
    /// Returns the number of the first compiled network built from the given source file; throws
    /// SimulationException when none matches.
    /// </summary>
    public int GetNetworkNumberBySourceFileId(string sourceFileId)
    {
        return (_code.Networks.FirstOrDefault(n => n.SourceFile == sourceFileId) ?? throw new SimulationException(Resources.SimulationError_NetworkHasNotBeenCompiled.Format(sourceFileId))).ProgramNetwork.Number;
    }

    public StType GetFunctionTypeByNetworkNumber(int networkNumber)
    {
        if (!_networkLocatedFunctions.TryGetValue(networkNumber, out NetworkLocatedFunction function))
        {
            throw new SimulationException(Resources.SimulationError_NetworkHasNotBeenCompiled.Format(networkNumber));
        }

        return function.Function.Type;
    }

    /// <summary>
    /// Reserves the called function's variables on the value stack as placeholder cells, one per
    /// scalar variable and one per array element.
    /// </summary>
    public void InitializeFunctionVariables(int networkNumber)
    {
        if (!_networkLocatedFunctions.TryGetValue(networkNumber, out NetworkLocatedFunction function))
        {
            throw new SimulationException(Resources.SimulationError_NetworkHasNotBeenCompiled.Format(networkNumber));
        }

        List<SimulationStackCell> cells = CreateStackCells(function.Function).ToList();
        List<SimulationStackVariable> variables = cells.OfType<SimulationStackVariable>().ToList();
        List<SimulationStackArrayVariable> arrayVariables = cells.OfType<SimulationStackArrayVariable>().ToList();
        // Variables are pushed from the highest stack position to the lowest, so the lowest
        // position ends on top; this is the order AddFunctionVariablesByNetworkNumber pops them
        // in. A variable with no matching cell pushes nothing.
        foreach (StackLocatedVariable variable in function.Variables.OrderByDescending(item => item.StackPosition))
        {
            VariableName variableName = new VariableName(variable.Name, function.Function.Name);
            // A scalar match is pushed once; otherwise all array cells with that name are pushed.
            // For example, a 3-element array pushes indices 2, 1, 0, so index 0 sits on top.
            if (variables.FirstOrDefault(item => item.VariableName.Equals(variableName)) is { } foundVariable)
            {
                Stack.Push(foundVariable);
                continue;
            }

            foreach (SimulationStackArrayVariable arrayVariable in arrayVariables.Where(item => item.VariableName.Equals(variableName))
                         .OrderByDescending(item => item.ElementIndex))
            {
                Stack.Push(arrayVariable);
            }
        }
    }

    /// <summary>
    /// Builds cells for the function's own result variable (named without namespace), then its
    /// arguments, then its locals; every cell's parent is the function's full name.
    /// </summary>
    private static IEnumerable<SimulationStackCell> CreateStackCells(IFunction function)
    {
        foreach (SimulationStackCell cell in CreateVariableCells(function.Type, function.GetNameWithoutNamespace())
                     .Concat(function.Arguments.SelectMany(variable => CreateVariableCells(variable.Type, variable.Name)))
                     .Concat(function.Locals.SelectMany(variable => CreateVariableCells(variable.Type, variable.Name))))
        {
            yield return cell;
        }


        IEnumerable<SimulationStackCell> CreateVariableCells(StType variableType, string variableName)
        {
            if (variableType is ArrayType arrayType)
            {
                // Only the first range is used, and the element count is End - Start + 1, so a
                // range 1..4 yields cells with zero-based indices 0..3.
                ArrayRange range = arrayType.Ranges.FirstOrDefault();
                for (int index = 0; index <= range.End - range.Start; index++)
                {
                    yield return new SimulationStackArrayVariable(new VariableName(variableName, function.Name), index);
                }
            }
            else
            {
                yield return new SimulationStackVariable(new VariableName(variableName, function.Name));
            }
        }
    }


    /// <summary>
    /// Turns the values left on the value stack for a function network into named variables,
    /// consuming cells in ascending stack position; the stack must hold the layout made by
    /// InitializeFunctionVariables.
    /// </summary>
    public void AddFunctionVariablesByNetworkNumber(int networkNumber)
    {
        if (!_networkLocatedFunctions.TryGetValue(networkNumber, out NetworkLocatedFunction function))
        {
            throw new SimulationException(Resources.SimulationError_NetworkHasNotBeenCompiled.Format(networkNumber));
        }

        IFunction functionDeclaration = function.Function;
        
        void AddVariableFromStack(string variableName, StType type)
        {
            // The cast throws InvalidCastException if the top cell is not a
            // SimulationStackConstant, and Dictionary.Add throws if this function's variables are
            // already registered.
            uint value = ((SimulationStackConstant)Stack.Pop()).Value;

            SimulationFunctionVariable simulationVariable = new SimulationFunctionVariable(new VariableName(variableName, functionDeclaration.Name), value, type, false);
            _variables.Add(simulationVariable.FullName, simulationVariable);
        }
        
        void AddArrayVariableFromStack(string variableName, ArrayType arrayType)
        {
            // Pops GetLength values, and the first one popped becomes element 0, because
            // InitializeFunctionVariables pushed element 0 last.
            int arrayLength = arrayType.GetLength();
            uint[] arrayValues = new uint[arrayLength];

            for (int i = 0; i < arrayLength; i++)
            {
                arrayValues[i] = ((SimulationStackConstant)Stack.Pop()).Value;
            }
            SimulationFunctionArrayVariable simulationVariable = new SimulationFunctionArrayVariable(new VariableName(variableName, functionDeclaration.Name), arrayType, arrayValues);
            _variables.Add(simulationVariable.FullName, simulationVariable);
        }

        string functionName = functionDeclaration.GetNameWithoutNamespace();
        foreach (StackLocatedVariable stackVariable in function.Variables.OrderBy(item => item.StackPosition))
        {
            // Each stack variable is matched case-insensitively: first to the function's own
            // result name, then to an argument, then to a local. A name matching none of these
            // throws InvalidOperationException.
            if (CheckIfVariableNameEqualsToGivenName(stackVariable.Name, functionName))
            {
                if (functionDeclaration.Type is ArrayType arrayType)
                {
                    AddArrayVariableFromStack(functionName, arrayType);
                }
                else
                {
                    AddVariableFromStack(functionName, functionDeclaration.Type);
                }
                continue;
            }
            
            if (functionDeclaration.Arguments.FirstOrDefault(item => stackVariable.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase)) is { } argument)
            {
                if (argument.Type is ArrayType arrayType)
                {
                    AddArrayVariableFromStack(argument.Name, arrayType);
                }
                else
                {
                    AddVariableFromStack(argument.Name, argument.Type);
                }
                continue;
            }
            
            LocalVariable localVariable = functionDeclaration.Locals.FirstOrDefault(item => stackVariable.Name.Equals(item.Name, StringComparison.InvariantCultureIgnoreCase))
                ?? throw new InvalidOperationException();
            if (localVariable.Type is ArrayType localArrayType)
            {
                AddArrayVariableFromStack(localVariable.Name, localArrayType);
            }
            else
            {
                AddVariableFromStack(localVariable.Name, localVariable.Type);
            }
        }
    }

    /// <summary>
    /// Returns all execution state to its initial values; variables of called functions are
    /// dropped, while main-unit variables and all function-block variables stay registered.
    /// </summary>
    public void Reset()
    {
        ProgramCounter = default;

        NetworkPointer = default;
        CallDepth = default;

        FbInstancesStack.Clear();
        NetworksStack.Clear();
        Stack.Clear();

        NetworkStepsCounter.Reset();

        DeleteNestedFunctionVariables();
    }

    /// <summary>
    /// Maps the current network and program counter to a source line through the compiled code.
    /// </summary>
    public int GetCurrentSourceLine()
    {
        return _code.GetSourceLine(NetworkPointer, (int)ProgramCounter);
    }

    /// <summary>
    /// The main network is the first compiled network whose source file is SourceFileId, and First
    /// throws InvalidOperationException if there is none. Every variable whose parent name differs
    /// from that unit's name is removed.
    /// </summary>
    private void DeleteNestedFunctionVariables()
    {
        int mainNetworkNumber = _code.Networks.First(item => item.SourceFile == SourceFileId).ProgramNetwork.Number;
        string mainUnitName = _networkToUnitName[mainNetworkNumber];

        // ToList takes a snapshot, because removing entries while enumerating the dictionary's
        // values would throw.
        IEnumerable<VariableName> nestedFunctionVariableNames = _variables.Values.Where(item => item.FullName.ParentName != mainUnitName).Select(item => item.FullName).ToList();
        foreach (VariableName variableName in nestedFunctionVariableNames)
        {
            _variables.Remove(variableName);
        }
    }

    /// <summary>
    /// Uses an invariant-culture, case-insensitive comparison, so "Counter" and "COUNTER" are
    /// equal.
    /// </summary>
    internal static bool CheckIfVariableNameEqualsToGivenName(string stackVariableName, string variableName)
    {
        return stackVariableName.Equals(variableName, StringComparison.InvariantCultureIgnoreCase);
    }
}
