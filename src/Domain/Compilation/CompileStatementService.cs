using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Assignment;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class CompileStatementService
    {
        private readonly CompileExpressionsService _compileExpressions;
        private readonly INetworkLocatedFunctionRepository _networkLocatedFunctionRepo;
        private readonly INetworkLocatedFunctionBlockRepository _networkLocatedFunctionBlockRepo;
        private readonly NormalizeArrayStartIndex _normalizeArrayStartIndex;
        private readonly CompileVariableAssignmentService _compileVariableAssignment;
        private readonly CompileVariableAccessService _compileVariableAccess;
        private readonly CalculateStackSizeService _calculateStack;
        private readonly IProgramNetworkRepository _programNetworkRepo;

        internal CompileStatementService(
            CompileExpressionsService compileExpressions,
            INetworkLocatedFunctionRepository networkLocatedFunctionRepo,
            IVariableArrayRangeRepository variableArrayRangeRepo,
            IStackLocatedVariableRepository stackLocatedVariableRepo,
            INetworkLocatedFunctionBlockRepository networkLocatedFunctionBlockRepo, 
            IProgramNetworkRepository programNetworkRepo)
        {
            _compileExpressions = compileExpressions;
            _networkLocatedFunctionRepo = networkLocatedFunctionRepo;
            _networkLocatedFunctionBlockRepo = networkLocatedFunctionBlockRepo;
            _programNetworkRepo = programNetworkRepo;
            _normalizeArrayStartIndex = new NormalizeArrayStartIndex();
            _compileVariableAssignment = new CompileVariableAssignmentService(stackLocatedVariableRepo);
            _compileVariableAccess = new CompileVariableAccessService(variableArrayRangeRepo, stackLocatedVariableRepo);
            _calculateStack = new CalculateStackSizeService();
        }

        public ProgramOperations CompileFunction(FunctionStatement statement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            var func = _networkLocatedFunctionRepo.GetByProgramNetwork(programNetwork)?.Function;
            if (func == null)
            {
                throw new InvalidOperationException();
            }

            ushort stackSize = (ushort)_calculateStack.CalculateByFunction(func);
            ushort stackSizeOfReturn = (ushort) _calculateStack.CalculateByType(func.Type);
            ushort stackDelta = (ushort) (stackSize - stackSizeOfReturn);

            var argsStackSize = (ushort) _calculateStack.CalculateByFunctionArguments(func);
            networkOperations.Add(new PrefixOperation(OpCode.Enter, argsStackSize, 0, statement.Line));
            foreach (var local in func.Locals)
            {
                InitializeLocalVariable(local, networkOperations);
            }

            var firstBodyOperationIndex = networkOperations.Operations.Count;
            CompileBlocksBody(statement, environment, networkOperations, programNetwork);
            PatchReturnStatements(networkOperations, programNetwork);
            networkOperations.Add(new PrefixOperation(OpCode.MultiDrop, stackDelta, -(stackSize - stackSizeOfReturn), statement.Line));
            networkOperations.Add(new PrefixOperation(OpCode.Exit, stackSizeOfReturn, 0, statement.Line));
            networkOperations.Add(new SimpleOperation(OpCode.RetFunc, 0, statement.Line));
            return new ProgramOperations(networkOperations.Operations, firstBodyOperationIndex);
        }

        public ProgramOperations CompileFunctionBlock(FunctionBlockStatement functionBlock, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            networkOperations.Add(new PrefixOperation(OpCode.Enter, 0, 0, functionBlock.Line));
            CompileBlocksBody(functionBlock, environment, networkOperations, programNetwork);
            PatchReturnStatements(networkOperations, programNetwork);
            networkOperations.Add(new PrefixOperation(OpCode.Exit, 0, 0, functionBlock.Line));
            networkOperations.Add(new SimpleOperation(OpCode.RetFb, 0, functionBlock.Line));
            return new ProgramOperations(networkOperations.Operations, 0);
        }

        /// <summary>
        /// Компилирует операцию
        /// </summary>
        /// <param name="statement">Операция</param>
        /// <param name="environment">Контекст для операции</param>
        /// <param name="networkOperations">Коллекция опкодов для операции</param>
        /// <param name="programNetwork"></param>
        /// <returns>Коллекция скомпилированных опкодов для операции с удаленной информацией о сети, на которую ведут переходы</returns>
        /// <exception cref="CompilationException"></exception>
        private NetworkOperationsCollection Compile(IStatement statement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            return statement switch
           {
               IdentifierInvocationStatement invocationStatement => CompileFunctionBlockInvokation(invocationStatement, programNetwork, environment, networkOperations),
               WhileStatement whileStatement => CompileWhileLoop(whileStatement, environment, networkOperations, programNetwork),
               RepeatStatement repeatStatement => CompileRepeatLoop(repeatStatement, environment, networkOperations, programNetwork),
               ForStatement forStatement => CompileForLoop(forStatement, environment, networkOperations, programNetwork),
               ContinueStatement continueStatement => CompileContinue(continueStatement, environment, networkOperations),
               ExitStatement exitStatement => CompileExit(exitStatement, networkOperations),
               ReturnStatement returnStatement => CompileReturn(returnStatement, networkOperations),
               IfStatement ifStatement => CompileIf(ifStatement, environment, networkOperations, programNetwork),
               CaseOfStatement caseOfStatement => CompileCaseOf(caseOfStatement, environment, networkOperations, programNetwork),
               AssignmentStatement assignmentStatement when assignmentStatement.Target is VariableAssignmentTarget => CompileVariableAssignment(assignmentStatement, environment, networkOperations, programNetwork),
               AssignmentStatement assignmentStatement when assignmentStatement.Target is ArrayAssignmentTarget at => CompileArrayElementAssignment(assignmentStatement, at, environment, networkOperations, programNetwork),
               AssignmentStatement assignmentStatement when assignmentStatement.Target is BitAssignmentTarget bt => CompileBitAssignment(assignmentStatement, bt, environment, networkOperations, programNetwork),
               AssignmentStatement assignmentStatement when assignmentStatement.Target is IdentifierVariableAccessByDotAssignmentTarget target => CompileFunctionBlockVariableAssignment(assignmentStatement, target,  environment, networkOperations, programNetwork),

               AssignmentStatement aStm when aStm.Target is IdentifierArrayVariableAccessByDotAssignmentTarget target => CompileFunctionBlockArrayVariableElementAssignment(aStm, target, environment, networkOperations, programNetwork),

               EmptyStatement or DocumentationLineStatement => networkOperations,
               _ => throw new CompilationException($"{statement.GetType()}")
           };
        }

        private NetworkOperationsCollection CompileFunctionBlockVariableAssignment(AssignmentStatement aStm, 
            IdentifierVariableAccessByDotAssignmentTarget target,
            ProgramEnvironment environment, NetworkOperationsCollection networkOperations, 
            ProgramNetwork programNetwork)
        {
            var variable = environment.GetVariable(target.IdentifierNameBeforeDot) as VariableAsFunctionBlockInstance ?? throw new CompilationException();
            var template = environment.GetFunctionBlockTemplate(variable.Type.Name) ?? throw new CompilationException();
            var vTarget = template.GetAllGlobalVariables().OfType<FunctionBlockTemplateVariable>().SingleOrDefault(item => string.Equals(item.Name, target.Identifier, StringComparison.InvariantCultureIgnoreCase)) ?? throw new CompilationException();

            _compileExpressions.Compile(aStm.Expression, environment, programNetwork, networkOperations, vTarget.Type);
            _compileVariableAssignment.CompileFunctionBlockVariableFromOutside(variable, vTarget, aStm, networkOperations);

            return networkOperations;
        }

        private NetworkOperationsCollection CompileFunctionBlockArrayVariableElementAssignment(AssignmentStatement aStm, IdentifierArrayVariableAccessByDotAssignmentTarget target, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            var variable = environment.GetVariable(target.IdentifierNameBeforeDot) as VariableAsFunctionBlockInstance ?? throw new CompilationException();
            var template = environment.GetFunctionBlockTemplate(variable.Type.Name) ?? throw new CompilationException();
            var vTarget = template.GetAllGlobalVariables().OfType<FunctionBlockTemplateVariable>().SingleOrDefault(item => string.Equals(item.Name, target.Identifier, StringComparison.InvariantCultureIgnoreCase)) ?? throw new CompilationException();

            _compileExpressions.Compile(target.InvocationExpressions.Single(), environment, programNetwork, networkOperations, StType.Int);
            _normalizeArrayStartIndex.Normalize(networkOperations, (ArrayType)vTarget.Type, aStm.Line);
            _compileExpressions.Compile(aStm.Expression, environment, programNetwork, networkOperations, vTarget.Type);
            _compileVariableAssignment.CompileFunctionBlockArrayVariableElementFromOutside(variable, vTarget, aStm, networkOperations);

            return networkOperations;
        }

        private NetworkOperationsCollection CompileFunctionBlockInvokation(IdentifierInvocationStatement invocationStatement, ProgramNetwork currentProgramNetwork, ProgramEnvironment environment, NetworkOperationsCollection networkOperations)
        {
            if (environment.GetFunction(invocationStatement.Name) != null)
            {
                return networkOperations;
            }

            var variable = environment.GetVariable(invocationStatement.Name) as VariableAsFunctionBlockInstance ?? throw new CompilationException();
            NetworkLocatedFunctionBlock  CreateNetworkLocatedFunctionBlock(string functionBlockName)
            {
                var functionBlockTemplate = environment.GetFunctionBlockTemplate(functionBlockName) ?? throw new InvalidOperationException();
                var programNetwork = _programNetworkRepo.GetAvailableNetwork();
                var result = new NetworkLocatedFunctionBlock(programNetwork, functionBlockName, functionBlockTemplate.SourceFileId);
                _networkLocatedFunctionBlockRepo.Store(result);
                _programNetworkRepo.Store(new BusyProgramNetwork(functionBlockName, result.ProgramNetwork));
                return result;
            }

            var functionBlock = _networkLocatedFunctionBlockRepo.LoadByName(variable.Type.Name) ?? CreateNetworkLocatedFunctionBlock(variable.Type.Name);
            _programNetworkRepo.StoreNetworkToCall(functionBlock.ProgramNetwork, currentProgramNetwork);
            _compileVariableAccess.CompileVariableAsFunctionBlockInstance(variable, invocationStatement, networkOperations, functionBlock.ProgramNetwork);
            
            return networkOperations;
        }

        private static void PatchReturnStatements(NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            var endOfNetworkLabel = new FbLabelData((ushort) programNetwork.Number, networkOperations.LastOpOffset);
            foreach (var returnOperation in networkOperations.ReturnOperations)
            {
                returnOperation.Patch(endOfNetworkLabel.ToArgument());
            }
        }

        private NetworkOperationsCollection CompileVariableAssignment(AssignmentStatement aStm, 
            ProgramEnvironment environment,
            NetworkOperationsCollection networkOperations, 
            ProgramNetwork programNetwork)
        {
            var type = environment.GetVariable(aStm.Target.Identifier).Type;
            _compileExpressions.Compile(aStm.Expression, environment, programNetwork, networkOperations, type);
            return _compileVariableAssignment.CompileBySimpleType(type, aStm, environment, networkOperations, programNetwork);
        }

        private NetworkOperationsCollection CompileArrayElementAssignment(AssignmentStatement aStm, 
            ArrayAssignmentTarget at, 
            ProgramEnvironment environment, 
            NetworkOperationsCollection networkOperations, 
            ProgramNetwork programNetwork)
        {
            var type = (ArrayType) environment.GetVariable(aStm.Target.Identifier).Type;
            _compileExpressions.Compile(at.InvocationExpressions.Single(),environment, programNetwork, networkOperations, StType.Int);
            _normalizeArrayStartIndex.Normalize(networkOperations, type, aStm.Line);
            _compileExpressions.Compile(aStm.Expression, environment, programNetwork, networkOperations, type.ElementType);
            return _compileVariableAssignment.CompileByArrayType(type, aStm, environment, networkOperations, programNetwork);
        }

        private NetworkOperationsCollection CompileBitAssignment(AssignmentStatement aStm,
            BitAssignmentTarget bt,
            ProgramEnvironment environment,
            NetworkOperationsCollection networkOperations,
            ProgramNetwork programNetwork)
        {
            var variableToModify = environment.GetVariable(aStm.Target.Identifier) ?? throw new CompilationException();
            _compileVariableAccess.Compile(variableToModify, aStm, networkOperations, programNetwork);
            _compileExpressions.Compile(bt.InvocationExpression, environment, programNetwork, networkOperations, StType.Int);
            _compileExpressions.Compile(aStm.Expression, environment, programNetwork, networkOperations, StType.Bool);
            networkOperations.Add(new SimpleOperation(OpCode.PutBit, -2, aStm.Line));
            return _compileVariableAssignment.CompileBySimpleType(StType.Int, aStm, environment, networkOperations, programNetwork);
        }

        private NetworkOperationsCollection CompileWhileLoop(WhileStatement whileStatement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            networkOperations.OpenCycleScope();
            var currentNetwork = (ushort) programNetwork.Number;
            var loopStart = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            _compileExpressions.Compile(whileStatement.Condition, environment, programNetwork, networkOperations, StType.Bool);
            var jumpToOutOfWhileOp = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1,  whileStatement.Line);
            networkOperations.Add(jumpToOutOfWhileOp);
            CompileBlocksBody(whileStatement, environment, networkOperations, programNetwork);
            var jumpToStartOp = new PostfixOperation(OpCode.Goto, loopStart.ToArgument(),0, whileStatement.Line); //goto on whileStatement
            networkOperations.Add(jumpToStartOp);
            var positionAfterWhileLoop = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            jumpToOutOfWhileOp.Patch(positionAfterWhileLoop.ToArgument());
            
            var (continueUsageInScope, exitUsageInScope) = networkOperations.CloseCycleScope();

            foreach (var continueOperation in continueUsageInScope)
            {
                continueOperation.Patch(loopStart.ToArgument());
            }

            foreach (var exitOperation in exitUsageInScope)
            {
                exitOperation.Patch(positionAfterWhileLoop.ToArgument());
            }
            
            return networkOperations;
        }

        private NetworkOperationsCollection CompileRepeatLoop(RepeatStatement repeatStatement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            networkOperations.OpenCycleScope();
            var currentNetwork = (ushort)programNetwork.Number;
            var loopStart = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            CompileBlocksBody(repeatStatement, environment, networkOperations, programNetwork);
            var conditionStart = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            _compileExpressions.Compile(repeatStatement.Condition, environment, programNetwork, networkOperations, StType.Bool);
            var jumpToLoopStartOp = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1, repeatStatement.Line);
            networkOperations.Add(jumpToLoopStartOp);
            var positionAfterRepeatLoop = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);

            jumpToLoopStartOp.Patch(loopStart.ToArgument());

            var (continueUsageInScope, exitUsageInScope) = networkOperations.CloseCycleScope();

            foreach (var continueOperation in continueUsageInScope)
            {
                continueOperation.Patch(conditionStart.ToArgument());
            }

            foreach (var exitOperation in exitUsageInScope)
            {
                exitOperation.Patch(positionAfterRepeatLoop.ToArgument());
            }
            return networkOperations;
        }


        private NetworkOperationsCollection CompileForLoop(ForStatement forStatement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            networkOperations.OpenCycleScope();
            var currentNetwork = (ushort)programNetwork.Number;
            Compile(forStatement.CounterVariable, environment, networkOperations, programNetwork);
            var loopStart = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);

            var counterVariable = environment.GetVariable(forStatement.CounterVariable.Target.Identifier) ?? throw new CompilationException();

            void LoopConditionCheck()
            {
                
                _compileExpressions.Compile(forStatement.Limit, environment, programNetwork, networkOperations, StType.Int);
                _compileVariableAccess.Compile(counterVariable, forStatement.CounterVariable, networkOperations, programNetwork);
                networkOperations.Add(new SimpleOperation(OpCode.Ge, -1, forStatement.Line));
                
            }

            void PostLoopCycleVariableIteration()
            {
                _compileVariableAccess.Compile(counterVariable, forStatement.CounterVariable, networkOperations, programNetwork);
                if (forStatement.Iterator != null)
                {
                    _compileExpressions.Compile(forStatement.Iterator, environment, programNetwork, networkOperations, StType.Int);
                }
                else
                {
                    networkOperations.Add(new PostfixOperation(OpCode.StackLoad, 1, 1, forStatement.Line));
                }

                networkOperations.Add(new SimpleOperation(OpCode.Add, -1, forStatement.Line));
                _compileVariableAssignment.CompileBySimpleType(counterVariable.Type, forStatement.CounterVariable, environment, networkOperations, programNetwork);
            }

            LoopConditionCheck();

            var jumpOffCycleOp = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1, forStatement.Line);
            networkOperations.Add(jumpOffCycleOp);
            CompileBlocksBody(forStatement, environment, networkOperations, programNetwork);
            var postCycleBodyStart = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            PostLoopCycleVariableIteration();

            var jumpToStartOp = new PostfixOperation(OpCode.Goto, loopStart.ToArgument(), 0, forStatement.Line);
            networkOperations.Add(jumpToStartOp);
            var positionAfterForLoop = new FbLabelData(currentNetwork, networkOperations.LastOpOffset);
            
            jumpOffCycleOp.Patch(positionAfterForLoop.ToArgument());
            
            var (continueUsageInScope, exitUsageInScope) = networkOperations.CloseCycleScope();

            foreach (var continueOperation in continueUsageInScope)
            {
                continueOperation.Patch(postCycleBodyStart.ToArgument());
            }

            foreach (var exitOperation in exitUsageInScope)
            {
                exitOperation.Patch(positionAfterForLoop.ToArgument());
            }

            return networkOperations;
        }

        private NetworkOperationsCollection CompileContinue(ContinueStatement continueStatement,  ProgramEnvironment environment, NetworkOperationsCollection networkOperations)
        {
            var continueOp = new PostfixOperation(OpCode.Goto,uint.MaxValue, 0, continueStatement.Line);
            networkOperations.Add(continueOp);
            networkOperations.AddContinueUsageInScope(continueOp);
            return networkOperations;
        }

        private static NetworkOperationsCollection CompileExit(ExitStatement exitStatement, NetworkOperationsCollection networkOperations)
        {
            var exitOp = new PostfixOperation(OpCode.Goto,uint.MaxValue, 0, exitStatement.Line);
            networkOperations.Add(exitOp);
            networkOperations.AddExitUsageInScope(exitOp);
            return networkOperations;
        }

        private static NetworkOperationsCollection CompileReturn(ReturnStatement returnStatement, NetworkOperationsCollection networkOperations)
        {
            var returnOp = new PostfixOperation(OpCode.Goto, uint.MaxValue, 0, returnStatement.Line);
            networkOperations.Add(returnOp);
            networkOperations.AddReturnUsageInScope(returnOp);

            return networkOperations;
        }

        private NetworkOperationsCollection CompileIf(IfStatement ifStatement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            var currentNetwork = (ushort)programNetwork.Number;
            _compileExpressions.Compile(ifStatement.Condition, environment, programNetwork, networkOperations, StType.Bool);
            var jumpToNextOp = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1, ifStatement.Line);
            networkOperations.Add(jumpToNextOp);
            var jumpOutOfExecutedBlockOps = new List<PostfixOperation>();

            void OutOfBlockJump(IStatement stm)
            {
                var outOfBlock = new PostfixOperation(OpCode.Goto, uint.MaxValue, 0, stm.Line);
                jumpOutOfExecutedBlockOps.Add(outOfBlock);
                networkOperations.Add(outOfBlock);
            }

            CompileBlocksBody(ifStatement, environment, networkOperations, programNetwork);
            jumpToNextOp.Patch(new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument());

            jumpToNextOp = ProcessElseIfChunk();
            jumpToNextOp.Patch(new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument());


            ProcessElseChunk();
            var postionAfterIfStatement = new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument();
            jumpOutOfExecutedBlockOps.ForEach(op => op.Patch(postionAfterIfStatement));

            PostfixOperation ProcessElseIfChunk()
            {
                foreach (var elseIfStatement in ifStatement.ElseIfs)
                {
                    OutOfBlockJump(elseIfStatement);
                    jumpToNextOp.Patch(new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument());
                    _compileExpressions.Compile(elseIfStatement.Condition, environment, programNetwork, networkOperations, StType.Bool);
                    jumpToNextOp = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1, ifStatement.Line);
                    networkOperations.Add(jumpToNextOp);
                    CompileBlocksBody(elseIfStatement, environment, networkOperations, programNetwork);
                }

                return jumpToNextOp;
            }

            void ProcessElseChunk()
            {
                if (ifStatement.Else != null)
                {
                    OutOfBlockJump(ifStatement.Else);
                    jumpToNextOp.Patch(new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument());
                    CompileBlocksBody(ifStatement.Else, environment, networkOperations, programNetwork);
                }
            }

            return networkOperations;
        }


        private NetworkOperationsCollection CompileCaseOf(CaseOfStatement caseOfStatement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            var currentNetwork = (ushort)programNetwork.Number;
            var jumpOutOfCaseOps = new List<PostfixOperation>(caseOfStatement.Cases.Count);
            _compileExpressions.Compile(caseOfStatement.Condition, environment, programNetwork, networkOperations, StType.Int);
            var deltaOfConditionValue = networkOperations.StackDelta;

            PostfixOperation ProcessCaseStatement(CaseStatement stm)
            {
                var expressions = stm.Conditions.ToArray();
                for (int index = 0; index < expressions.Length; index++)
                {
                    var currentDelta = networkOperations.StackDelta - deltaOfConditionValue;
                    if (expressions[index] is IntegerExpression ie)
                    {
                        networkOperations.Add(new PrefixOperation(OpCode.SGet, (ushort)currentDelta, 1, stm.Line));
                        _compileExpressions.CompileUIntegerConstantExpression(ie, networkOperations, StType.Int);
                        networkOperations.Add(new SimpleOperation(OpCode.Eq, -1, stm.Line));
                    }
                    else if (expressions[index] is RangeExpression re)
                    {
                        networkOperations.Add(new PrefixOperation(OpCode.SGet, (ushort) currentDelta, 1, stm.Line));
                        _compileExpressions.Compile(re.Left, environment, programNetwork, networkOperations, StType.Int);
                        networkOperations.Add(new SimpleOperation(OpCode.Ge, -1, stm.Line));
                        var currentDeltaForRight = networkOperations.StackDelta - deltaOfConditionValue;
                        networkOperations.Add(new PrefixOperation(OpCode.SGet, (ushort)currentDeltaForRight, 1, stm.Line));
                        _compileExpressions.Compile(re.Right, environment, programNetwork, networkOperations, StType.Int);
                        networkOperations.Add(new SimpleOperation(OpCode.Le, -1, stm.Line));
                        networkOperations.Add(new SimpleOperation(OpCode.And, -1, stm.Line));
                    }
                }

                if (expressions.Length > 1)
                {
                    for (int i = 0; i < expressions.Length - 1; i++)
                    {
                        networkOperations.Add(new SimpleOperation(OpCode.Or, -1, stm.Line));
                    }
                }

                var result = new PostfixOperation(OpCode.JumpNot, uint.MaxValue, -1, stm.Line);
                networkOperations.Add(result);
                return result;
            }

            uint postionAfterCaseStatement;

            foreach (var caseStatement in caseOfStatement.Cases)
            {
                var jumpToNextCaseOp = ProcessCaseStatement(caseStatement);
                networkOperations.Add(new SimpleOperation(OpCode.Drop, -1, caseOfStatement.Line));
                #if DEBUG
                var stackSizeBefore = networkOperations.StackDelta;
                #endif
                CompileBlocksBody(caseStatement, environment, networkOperations, programNetwork);
                
                #if DEBUG
                var stackSizeAfterBody = networkOperations.StackDelta; // результат стека блоков выражени для case должен быть = 0 для корректности кода программы
                if (stackSizeAfterBody != stackSizeBefore)
                {
                    throw new Exception("compiled incorrectly");
                }
                #endif

                var jumpAfterCaseBodyExecutedStm = new PostfixOperation(OpCode.Goto, uint.MaxValue, 0, caseStatement.Line);
                jumpOutOfCaseOps.Add(jumpAfterCaseBodyExecutedStm);
                networkOperations.Add(jumpAfterCaseBodyExecutedStm);
                jumpToNextCaseOp.Patch(new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument());
                networkOperations.AddStackDelta(1);
            }


            networkOperations.Add(new SimpleOperation(OpCode.Drop, -1, caseOfStatement.Line));

            if (caseOfStatement.Else != null)
            {
                CompileBlocksBody(caseOfStatement.Else, environment, networkOperations, programNetwork);
            }

            postionAfterCaseStatement = new FbLabelData(currentNetwork, networkOperations.LastOpOffset).ToArgument();

            jumpOutOfCaseOps.ForEach(op => op.Patch(postionAfterCaseStatement));

            return networkOperations;
        }

        private void CompileBlocksBody(BodyStatement statement, ProgramEnvironment environment, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            foreach (var child in statement.Body.OfType<IStatement>())
            {
                Compile(child, environment, networkOperations, programNetwork);
            }
        }

        private static void InitializeLocalVariable(IVariableWithDefaultValue variable, NetworkOperationsCollection networkOperations)
        {
            void InitializeUdint(uint defaultValue)
            {
                networkOperations.Add( new PostfixOperation(OpCode.StackLoad, defaultValue, 1, -1));
            }

            void InitializeReal(float defaultFloatValue)
            {
                uint defaultValue = LiteralToArgumentConverter.From(defaultFloatValue);
                networkOperations.Add(new PostfixOperation(OpCode.StackLoad, defaultValue, 1, -1));
            }

            void InitializeBool(bool defaultValue)
            {
                uint lit = LiteralToArgumentConverter.From(defaultValue);
                networkOperations.Add(new PostfixOperation(OpCode.StackLoad, lit, 1, -1));
            }

            void InitializeArray(ArrayType at)
            {
                var size = at.Ranges.Sum(r => r.End - r.Start) + at.Ranges.Count;  //каждый элемент размечает циклическую конструкцию и требует места на стэке для своей копии

                if (variable.DefaultValue is not ArrayDefaultValueExpression expression)
                {
                    networkOperations.Add(new PrefixOperation(OpCode.MultiPush, (ushort)size, size, -1));
                    return;
                }

                var expressionsAsLiterals = 
                    expression
                        .DefaultExpressions
                        .Select(item => ExpressionEvaluator.Evaluate(item, at.ElementType))
                        .ToArray()
                        .Reverse()
                        .ToArray();

                var extraCellsCount = (ushort)(size - expressionsAsLiterals.Length);
                networkOperations.Add(new PrefixOperation(OpCode.MultiPush, extraCellsCount, extraCellsCount, -1)); // дополнительные ячейки массива

                foreach (var literal in expressionsAsLiterals)
                {
                    var value = literal switch
                    {
                        float floatValue => LiteralToArgumentConverter.From(floatValue),
                        bool boolean => LiteralToArgumentConverter.From(boolean),
                        uint uintValue => uintValue,
                        _ => throw new NotSupportedException(at.ElementType.ToString())
                    };

                    networkOperations.Add(new PostfixOperation(OpCode.StackLoad, value, 1, -1));
                }
            }

            switch (variable.Type)
            {
                case var t when t == StType.Int || t == StType.Time || t.AreEquivalent(StType.DateTimeSince2000):
                    InitializeUdint(Convert.ToUInt32(ExpressionEvaluator.Evaluate(variable.DefaultValue, variable.Type) ?? 0U));
                    break;

                case var t when t == StType.Real:
                    InitializeReal(Convert.ToSingle(ExpressionEvaluator.Evaluate(variable.DefaultValue, variable.Type) ?? 0.0f));
                    break;

                case var t when t == StType.Bool:
                    InitializeBool(Convert.ToBoolean(ExpressionEvaluator.Evaluate(variable.DefaultValue, variable.Type) ?? false));
                    break;

                case ArrayType at:
                    InitializeArray(at);
                    break;

                default:
                    throw new CompilationException(variable.Type.ToString());
            }
        }
    }
}
