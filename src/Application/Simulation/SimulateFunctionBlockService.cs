/*
 * Simulates a function block instance and returns the values of the function block variables
 * afterwards. It builds the program and wraps that build in a simulation environment for the
 * requested source file. Each request variable is resolved against its stored function block
 * template and then registered in the environment. The simulate service runs the instance with the
 * request's times, and every function block variable the environment then holds is converted back
 * into a SimulationVariable.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.BoundaryObjects;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Simulation;
using StParser.Types;
using STContext.Messages;

namespace Jalmenex.STLanguage.Application.Simulation
{
    public sealed class SimulateFunctionBlockService
    {
        private readonly IUnitRepository _unitRepository;
        private readonly IProgramBuilder _programBuilder;
        private readonly ISimulateService _simulateService;

        public SimulateFunctionBlockService(IUnitRepository unitRepository, IProgramBuilder programBuilder, 
            ISimulateService simulateService)
        {
            _unitRepository = unitRepository;
            _programBuilder = programBuilder;
            _simulateService = simulateService;
        }

        public SimulateFunctionBlockResponse Simulate(SimulateFunctionBlockRequest request)
        {
            var simulationEnvironment = CreateEnvironment(request.SourceFileId);

            foreach (var simFbVariable in request.Variables)
            {
                // Each variable carries its own SourceFileId, which is used to load the template
                // that declares it. A missing template or an unknown variable index throws.
                var fbTemplate = _unitRepository.LoadFunctionBlockBySourceFileId(simFbVariable.SourceFileId) 
                    ?? throw new InvalidOperationException();
                var simFb = CreateSimulationFbVariable(fbTemplate.FindVariableByIndex(simFbVariable.VariableIndex) 
                    ?? throw new InvalidOperationException(), simFbVariable, fbTemplate.Name);
                simulationEnvironment.AddFunctionBlockVariable(simFb);
            }

            var data = new SimulationData(simulationEnvironment, request.CurrentTime, request.CurrentDateTime);
            _simulateService.SimulateFunctionBlock(data, request.SourceFileId, request.FunctionBlockInstanceId);

            return new SimulateFunctionBlockResponse(simulationEnvironment.LoadAllFbVariables().Select(From).ToArray());
        }

        private SimulationEnvironment CreateEnvironment(string sourceFileId)
        {
            // The program is built on every call to Simulate. The environment receives that
            // build's program code, network-to-unit-name map and network-located functions.
            var buildResult = _programBuilder.BuildProgram(false);
            return new SimulationEnvironment(buildResult.ProgramCode, buildResult.NetworkToUnitName, 
                buildResult.NetworkLocatedFunctions, sourceFileId);
        }

        private static BaseSimulationFunctionBlockVariable CreateSimulationFbVariable(Domain.SyntaxTree.Variable variable, 
            SimulationVariable simulationVariable, string fbName)
        {
            var identificator = new FbVariableIdentificator(simulationVariable.VariableIndex, simulationVariable.FunctionBlockId);
            var name = new VariableName(variable.Name, fbName);

            // Array variables take the element size from the request, and scalars are created as
            // not fixed.
            if (variable.Type is ArrayType)
            {
                return new SimulationFunctionBlockArrayVariable(simulationVariable.Value, identificator, 
                    (ArrayType)variable.Type, name, simulationVariable.SourceFileId, simulationVariable.ElementTypeSize);
            }

            return new SimulationFunctionBlockVariable(simulationVariable.Value, identificator, 
                variable.Type, name, simulationVariable.SourceFileId, isFixed: false);
        }

        /// <summary>
        /// Reverses CreateSimulationFbVariable: it copies the index, instance id, current value and
        /// source file id, and recomputes the element size from the variable's type.
        /// </summary>
        private static SimulationVariable From(BaseSimulationFunctionBlockVariable variable)
        {
            return new SimulationVariable(variable.Identifier.VariableIndex, variable.Identifier.FbInstanceId, 
                variable.GetValue(), GetElementTypeSize(variable.Type), variable.SourceFileId);
        }

        private static int GetElementTypeSize(StType type)
        {
            // For an array the size of one element is returned, not the size of the whole array.
            // Any other type returns its own size.
            var elementType = type is ArrayType array ? array.ElementType : type;
            return StType.SizeOf(elementType);
        }
    }
}
