/*
 * Emits the operations that read a variable onto the evaluation stack. Function block template
 * variables are read with indexed load opcodes that take the variable's Index. Any other variable
 * is read from a position taken from the stack-located repository plus the collection's current
 * StackDelta, so the order of Add calls and address calculations matters. Every operation records
 * its stack movement, which later address calculations depend on. Reads of a member of another
 * function block instance first push that instance's id through LoadFbInstanceId.
 */
namespace Jalmenex.STLanguage.Domain.Compilation
{
    using Backend;
    using Operations;
    using StParser;
    using StParser.Expressions;
    using StParser.Types;
    using SyntaxTree;
    using System;

    internal class CompileVariableAccessService
    {
        private readonly IVariableArrayRangeRepository _variableArrayRangeRepo;
        private readonly IStackLocatedVariableRepository _stackLocatedVariableRepo;

        internal CompileVariableAccessService(IVariableArrayRangeRepository variableArrayRangeRepo,
                                              IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            _variableArrayRangeRepo = variableArrayRangeRepo;
            _stackLocatedVariableRepo = stackLocatedVariableRepo;
        }

        /// <summary>
        /// Dispatches on the runtime type of the variable. The FunctionBlockTemplateVariable case
        /// must come before Variable _, because the latter matches any non-null Variable. Only a
        /// null variable reaches the default arm.
        /// </summary>
        internal void Compile(Variable variable, ISyntaxNode node, NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            string variableName = variable.Name;

            void CompileStackVariable()
            {
                // Whole-array reads are recognised by the variable name being registered as an
                // array in this network. All other stack variables are treated as single-slot
                // values.
                if (_variableArrayRangeRepo.ContainsByVariableName(variableName,
                                                        programNetwork))
                {
                    // Array case ("LOAD AND PUSH") :
                    ushort arraySize = (ushort)_variableArrayRangeRepo.GetArraySizeByVariableName(variableName,
                                                                                programNetwork);

                    // Reserves arraySize slots and records a movement of arraySize. For example, a
                    // 10-element array gives MultiPush 10 with a movement of +10.
                    networkOperations.Add(new PrefixOperation(OpCode.MultiPush, arraySize,
                                                                        arraySize, node.Line));
                    // The destination is computed only after MultiPush has been added, so it uses
                    // the StackDelta that follows that push rather than the one before it.
                    ushort stackDestination = (ushort)(_stackLocatedVariableRepo.GetStackPosition(variableName,  // SH stack
                                                                            programNetwork) + networkOperations.StackDelta);
                    // The copy has a movement of 0 because the slots it fills were already counted
                    // by the MultiPush.
                    networkOperations.Add(new MultiargPrefixOperation(OpCode.StackToStack,
                                                                     new ushort[] { stackDestination, arraySize, arraySize }, 0, node.Line));
                }
                else // Simple type :
                {
                    // Get the variable - replaces current stack (ST) element
                    // with value from stack (SH) with address given in current stack element.
                    ushort varAddress = (ushort)
                            (_stackLocatedVariableRepo.GetStackPosition(variableName, programNetwork)
                            + networkOperations.StackDelta);

                    // A simple value takes one slot, hence the movement of 1.
                    networkOperations.Add(new PrefixOperation(OpCode.SGet, varAddress, 1, node.Line));
                }
            }

            void CompileFunctionBlockVariable(FunctionBlockTemplateVariable functionBlockVariable)
            {
                // A whole array pushes one slot per element, so an array of 5 elements gives a
                // movement of 5. A scalar gives 1.
                int stackMovement = functionBlockVariable.Type is ArrayType arrayType ? arrayType.GetLength() : 1;

                networkOperations.Add(new AttributedOperation(
                            OpCode.LoadI, VariableAttribute.FromType(functionBlockVariable.Type,
                            VariableParameterTypes.Untyped), (ushort)functionBlockVariable.Index,
                                                       stackMovement, node.Line));
            }

            switch (variable)
            {
                case FunctionBlockTemplateVariable functionBlockVariable:
                    CompileFunctionBlockVariable(functionBlockVariable);
                    break;

                case Variable _:
                    CompileStackVariable();
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Compiles a read of one array element. A name missing from the environment throws
        /// CompilationException. Both opcodes record a net movement of 0, meaning one stack value
        /// is replaced by another.
        /// </summary>
        internal void CompileByArrayIndexExpression(ArrayIndexInvocationExpression aie, ProgramEnvironment environment,
                                                    ProgramNetwork programNetwork, NetworkOperationsCollection networkOperations)
        {
            var variable = environment.GetVariable(aie.Variable.Name) ??
                        throw new CompilationException();

            void CompileStackVariable()
            {
                ushort varAddress = (ushort)(_stackLocatedVariableRepo.GetStackPosition(aie.VariableName,
                                                                            programNetwork) + networkOperations.StackDelta);
                // The attribute is built from the variable's declared type, not from the element
                // type.
                var attribute = VariableAttribute.FromType(variable.Type, VariableParameterTypes.Untyped);
                networkOperations.Add(new AttributedOperation(OpCode.RsGet, attribute, varAddress, 0, aie.Line));
            }

            void CompileFunctionBlockVariable(FunctionBlockTemplateVariable fbVariable)
            {
                networkOperations.Add(new AttributedOperation(OpCode.RLoadI,
                    VariableAttribute.FromType(fbVariable.Type, VariableParameterTypes.Untyped), 
                                                        (ushort)fbVariable.Index, 0, aie.Line));
            }

            // As in Compile, the function block case comes first because Variable _ matches every
            // non-null variable.
            switch (variable)
            {
                case FunctionBlockTemplateVariable fbVariable:
                    CompileFunctionBlockVariable(fbVariable);
                    break;

                case Variable _:
                    CompileStackVariable();
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads a member of another function block instance. The instance id is pushed (+1) and
        /// LoadIEx then records 0 for a scalar or length minus 1 for an array. A scalar therefore
        /// nets +1, and a 4-element array nets +1 +3 = +4, which matches the local read movements
        /// in Compile.
        /// </summary>
        internal void CompileFunctionBlockVariableFromOutside(VariableAsFunctionBlockInstance variableAsFbInstance,
                                FunctionBlockTemplateVariable fbVariable, ISyntaxNode node,
                                NetworkOperationsCollection networkOperations)
        {
            LoadFbInstanceId(variableAsFbInstance, node, networkOperations);

            int stackMovement = fbVariable.Type is ArrayType arrayType ? -1 + arrayType.GetLength() : 0;
            networkOperations.Add(new AttributedOperation(
                            OpCode.LoadIEx, VariableAttribute.FromType(fbVariable.Type,
                            VariableParameterTypes.Untyped), (ushort)fbVariable.Index,
                                                       stackMovement, node.Line));
        }

        /// <summary>
        /// Pushes the instance id and then emits the instance operation tagged with the current
        /// network's Number.
        /// </summary>
        internal void CompileVariableAsFunctionBlockInstance(VariableAsFunctionBlockInstance variable, ISyntaxNode node,
                                    NetworkOperationsCollection networkOperations, ProgramNetwork programNetwork)
        {
            LoadFbInstanceId(variable, node, networkOperations);
            networkOperations.Add(new FunctionBlockInstanceOperation(programNetwork.Number, node.Line));
        }

        internal void CompileFunctionBlockArrayVariableElementFromOutside(VariableAsFunctionBlockInstance variableAsFbInstance,
                                FunctionBlockTemplateVariable fbVariable, ICodeElement node,
                                NetworkOperationsCollection networkOperations)
        {
            // Together with the +1 from the instance id, the -1 below leaves the stack depth
            // unchanged overall.
            LoadFbInstanceId(variableAsFbInstance, node, networkOperations);

            // The instance id and the index are both consumed and one element is pushed, so the
            // net change is minus one.
            networkOperations.Add(new AttributedOperation(OpCode.RLoadIEx,
                                VariableAttribute.FromType(fbVariable.Type, VariableParameterTypes.Untyped),
                                (ushort)fbVariable.Index, -1, node.Line));
        }

        /// <summary>
        /// Pushes the instance variable's Index as an Int, using the same LoadI opcode as a local
        /// function block variable read, with a movement of +1.
        /// </summary>
        private static void LoadFbInstanceId(VariableAsFunctionBlockInstance variableAsFbInstance, 
                                             ICodeElement node, NetworkOperationsCollection networkOperations)
        {
            networkOperations.Add(new AttributedOperation(
                        OpCode.LoadI, VariableAttribute.FromType(StType.Int,
                        VariableParameterTypes.Untyped), (ushort)variableAsFbInstance.Index,
                                                    1, node.Line));
        }
    }
}
