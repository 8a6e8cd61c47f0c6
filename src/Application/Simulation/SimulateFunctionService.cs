/*
 * Simulates one call of an ST function from a raw stack image. The stack must be a whole number of
 * 4-byte elements and hold at least two. A fresh program build supplies the environment. Through
 * one shared reader, the function's result slot and then its arguments are read from the stack in
 * order, while locals get their declared default values. All of them are added to the environment
 * before the simulate service runs the function, and its result is wrapped in the response.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.BoundaryObjects;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Simulation;
using Jalmenex.STLanguage.Properties;
using StParser.Types;
using STContext.Messages;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Variable = Jalmenex.STLanguage.Domain.SyntaxTree.Variable;

namespace Jalmenex.STLanguage.Application.Simulation;

public sealed class SimulateFunctionService
{
    private const int StackElementSize = sizeof(UInt32);

    private readonly IUnitRepository _unitRepository;
    private readonly IProgramBuilder _programBuilder;
    private readonly ISimulateService _simulateService;

    public SimulateFunctionService(IUnitRepository unitRepository, IProgramBuilder programBuilder, 
        ISimulateService simulateService)
    {
        _unitRepository = unitRepository;
        _programBuilder = programBuilder;
        _simulateService = simulateService;
    }

    public SimulateFunctionResponse Simulate(SimulateFunctionRequest request)
    {
        var stack = request.Stack.ToArray();
        // For example, 12 bytes pass as three elements, 10 bytes fail the multiple-of-4 test, and
        // 4 bytes fail the two-element minimum. The exception thrown is the one in
        // Domain.Simulation, not the one declared in this namespace.
        if (stack.Length % StackElementSize != 0 || stack.Length < 2 * StackElementSize)
        {
            throw new Domain.Simulation.SimulationException(Resources.SimulationError_StackCorruption);
        }

        var simulationEnvironment = CreateEnvironment(request.SourceFileId, stack);
        var data = new SimulationData(simulationEnvironment, request.CurrentTime, request.CurrentDateTime);

        return new SimulateFunctionResponse(_simulateService.SimulateFunction(data, request.SourceFileId));
    }

    private SimulationEnvironment CreateEnvironment(string sourceFileId, byte[] stack)
    {
        var buildResult = _programBuilder.BuildProgram(false);
        var environment = new SimulationEnvironment(buildResult.ProgramCode, buildResult.NetworkToUnitName, 
            buildResult.NetworkLocatedFunctions, sourceFileId);
        var simulationVariables = CreateSimulationVariables(sourceFileId, stack, buildResult);

        void AddVariablesToEnvironment()
        {
            foreach(var variable in simulationVariables)
            {
                environment.AddVariable(variable);
            }
        }

        AddVariablesToEnvironment();

        return environment;
    }

    private List<BaseSimulationFunctionVariable> CreateSimulationVariables(string sourceFileId,
        byte[] stack, BuildProgramResult buildingResult)
    {
        // The function is looked up by the unit's own name in the unit's environment. A missing
        // unit or a missing function throws.
        var functionUnit = _unitRepository.LoadBySourceFileId(sourceFileId) ?? throw new InvalidOperationException();
        var function = functionUnit.Environment.GetFunction(functionUnit.Name) ?? throw new InvalidOperationException();

        // Names are compared ignoring case, and First throws if no network-located function
        // matches.
        var networkFunction = buildingResult.NetworkLocatedFunctions.Values.First(item => AreNamesEqual(item.Function.Name, functionUnit.Name));
        if (networkFunction == null)
        {
            throw new InvalidOperationException();
        }

        var stackReader = CreateStackReader();

        // Order matters: the shared reader consumes the stack in sequence, so the result slot is
        // read first, then arguments from the highest StackPosition down, in declaration order.
        var functionResult = CreateSimulatedOutputVariable(function.Type, function.Name);

        // Stack variables with no declared argument of the same name give null from FirstOrDefault
        // and are dropped by OfType. The query is lazy, so its stack reads happen during AddRange
        // below, after the result slot has already been read.
        var arguments = networkFunction.Variables.OrderByDescending(item => item.StackPosition).Select(
            stackVariable => function.Arguments.FirstOrDefault(item => AreNamesEqual(stackVariable.Name, item.Name)))
            .OfType<Variable>().Select(inputVariable => CreateSimulatedInputVariable(inputVariable.Type, 
                inputVariable.Name, function.Name));

        // Locals do not consume the stack. Each one starts from its declared default value, and
        // arrays take that value as an object array.
        var localVariables = function.Locals.Select(
            variable => CreateSimulationVariable(variable, CreateVariableFullName(variable.Name, function.Name)));

        var result = new List<BaseSimulationFunctionVariable> { functionResult };
        result.AddRange(arguments);
        result.AddRange(localVariables);

        return result;

        BaseSimulationFunctionVariable CreateSimulatedInputVariable(StType inputType, string inputName, string functionName)
        {
            return CreateSimulatedVariable(inputType, CreateVariableFullName(inputName, functionName));
        }

        BaseSimulationFunctionVariable CreateSimulatedOutputVariable(StType outputType, string functionName)
        {
            // The result variable has the function's own name, scoped to that function.
            return CreateSimulatedVariable(outputType, CreateVariableFullName(functionName, functionName));
        }

        BaseSimulationFunctionVariable CreateSimulatedVariable(StType type, VariableName variableName)
        {
            // A scalar takes one 4-byte element from the shared reader, and an array takes one
            // element for each counted element.
            if (type is not ArrayType arrayType)
            {
                return new SimulationFunctionVariable(variableName, stackReader(), type, isFixed: false);
            }

            return new SimulationFunctionArrayVariable(variableName, type, ReadArrayFromStack(arrayType));
        }

        // Returns a closure that holds the position. Each call converts the 4 bytes at the current
        // position to a UInt32 and advances by 4, so every read continues where the last one
        // stopped. Reading past the end makes BitConverter throw.
        Func<UInt32> CreateStackReader()
        {
            var stackPosition = 0;
            return () =>
            {
                var value = BitConverter.ToUInt32(stack, stackPosition);
                stackPosition += StackElementSize;
                return value;
            };
        }

        UInt32[] ReadArrayFromStack(ArrayType arrayType)
        {
            var arrayElementsCount = GetArrayElementsCount(arrayType);
            var values = new UInt32[arrayElementsCount];
            for (var i = 0; i < arrayElementsCount; ++i)
            {
                values[i] = stackReader();
            }

            return values;
        }
    }

    private static bool AreNamesEqual(string name1, string name2)
    {
        return name1.Equals(name2, StringComparison.InvariantCultureIgnoreCase);
    }

    private static VariableName CreateVariableFullName(string variableName, string functionName)
    {
        return new VariableName(variableName, functionName);
    }

    private static BaseSimulationFunctionVariable CreateSimulationVariable(LocalVariable variable, VariableName variableName)
    {
        var value = variable.GetVariableDefaultValue();
        if (variable.Type is not ArrayType)
        {
            return new SimulationFunctionVariable(variableName, value, variable.Type);
        }

        return new SimulationFunctionArrayVariable(variableName, variable.Type, (object[])value);
    }

    private static int GetArrayElementsCount(ArrayType arrayType)
    {
        // Adds End - Start + 1 for each range. For example, a single range 1..10 gives 10, so ten
        // stack elements are read for that array.
        return arrayType.Ranges.Sum(arrayRange => arrayRange.End - arrayRange.Start + 1);
    }
}
