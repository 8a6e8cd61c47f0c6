/*
 * Turns a parsed function or function block statement into an IndependentNetwork. It finds the
 * network registered under the statement's name and the matching declaration in the module
 * environment, sizes the operand stack, and hands code generation to CompileStatementService. The
 * constructor builds the expression and statement compilers over the supplied repositories and
 * shares one CalculateStackSizeService between stack sizing and variable allocation. A function is
 * allocated to its network and stored in the located-function repository before its body compiles.
 */
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using Jalmenex.STLanguage.Properties;
using StParser.Statements;
using System;
namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class CompileRootStatementToNetworkService
    {
        /// <summary>
        /// Both compile paths add this one cell on top of the computed maximum stack delta, so a
        /// computed 4 becomes 5.
        /// </summary>
        const int FunctionCallLabelStackCell = 1;

        private readonly ProgramEnvironment _moduleEnvironment;
        private readonly INetworkLocatedFunctionRepository _networkLocatedFunctionRepo;
        private readonly CompileStatementService _compileStatement;
        private readonly CalculateStackSizeService _calculateStack;
        private readonly AllocateVariablesToStackService _allocateVariablesToStack;

        internal CompileRootStatementToNetworkService(
            ProgramEnvironment moduleEnvironment,
            IProgramNetworkRepository programNetworkRepo,
            INetworkLocatedFunctionRepository networkLocatedFunctionRepo,
            INetworkLocatedFunctionBlockRepository networkLocatedFunctionBlockRepo,
            IVariableArrayRangeRepository variableArrayRangeRepo,
            IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            _moduleEnvironment = moduleEnvironment;
            _networkLocatedFunctionRepo = networkLocatedFunctionRepo;
            // The same instance is also passed to AllocateVariablesToStackService below, so
            // allocation and sizing use one calculator.
            _calculateStack = new CalculateStackSizeService();

            var compileExpressions = new CompileExpressionsService(
                moduleEnvironment, programNetworkRepo,
                variableArrayRangeRepo, stackLocatedVariableRepo);

            _compileStatement = new CompileStatementService(compileExpressions, networkLocatedFunctionRepo,
                variableArrayRangeRepo, stackLocatedVariableRepo,
                networkLocatedFunctionBlockRepo, programNetworkRepo);

            _allocateVariablesToStack = new AllocateVariablesToStackService(_calculateStack);
        }

        public IndependentNetwork CompileFunction(
            FunctionStatement functionStatement,
            IProgramNetworkRepository programNetworkRepo,
            ProgramEnvironment environment, string sourceFile)
        {
            // A missing network throws InvalidOperationException, while a missing declaration
            // below throws a CompilationException with a formatted message.
            var network = programNetworkRepo.GetByStatementName(functionStatement.Name) ?? throw new InvalidOperationException();

            var function = _moduleEnvironment.GetFunction(functionStatement.Name)
                 ?? throw new CompilationException(Resources.ProgramError_FunctionIsNotDeclared.Format(functionStatement.Name));

            // The located function is stored before the body is compiled, so it is already in the
            // repository while CompileFunction runs.
            var locatedFunction = function.AllocateToNetwork(network, _allocateVariablesToStack);
            _networkLocatedFunctionRepo.Store(locatedFunction);

            var localsStackSize = _calculateStack.CalculateByVariables(function.Locals);
            var maxStackDelta = _calculateStack.CalculateByFunction(function) + FunctionCallLabelStackCell;
            // The stack collection starts at the negated locals size: locals taking 3 cells start
            // it at -3.
            var stack = new NetworkOperationsCollection(-localsStackSize, maxStackDelta);

            var operations = _compileStatement.CompileFunction(functionStatement, environment, stack, network);
            // The reported delta is read from the collection after compilation, not from the
            // precomputed maximum.
            return new IndependentNetwork(network, operations, stack.MaxStackDelta, sourceFile);
        }

        public IndependentNetwork CompileFunctionBlock(
            FunctionBlockStatement statement, IProgramNetworkRepository programNetworkRepo,
            ProgramEnvironment environment, string sourceFile)
        {
            var network = programNetworkRepo.GetByStatementName(statement.Name) ?? throw new InvalidOperationException();

            var funcBlockTemplate = _moduleEnvironment.GetFunctionBlockTemplate(statement.Name)
                ?? throw new CompilationException(Resources.ProgramError_FunctionBlockIsNotDeclared.Format(statement.Name));

            int maxStackDelta = _calculateStack.CalculateByFunctionBlock(funcBlockTemplate) + FunctionCallLabelStackCell;
            // Unlike functions, no locals offset is applied here, so the stack starts at 0.
            var stack = new NetworkOperationsCollection(0, maxStackDelta);

            var operations = _compileStatement.CompileFunctionBlock(statement, environment, stack, network);
            return new IndependentNetwork(network, operations, stack.MaxStackDelta, sourceFile);
        }
    }
}
