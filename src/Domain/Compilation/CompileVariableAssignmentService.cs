/*
 * Emits the operations that store stack values into the target of an assignment. Function block
 * template variables are written with indexed save opcodes that take the variable's Index. Other
 * variables are written to a position from the stack-located repository plus the current
 * StackDelta. The movement recorded on each operation counts the values it consumes: 1 for a
 * scalar, the array length for a whole array, 2 for an indexed element, and 1 more when the target
 * belongs to another function block instance and its id is pushed first. Methods that return the
 * collection return the same instance they received.
 */
namespace Jalmenex.STLanguage.Domain.Compilation
{
    using Backend;
    using Operations;
    using StParser;
    using StParser.Types;
    using StParser.Statements;
    using SyntaxTree;
    using System;

    /// <summary>
    /// Service for compiling variable asignment statements.
    /// </summary>
    public sealed class CompileVariableAssignmentService
    {
        private readonly IStackLocatedVariableRepository _stackLocatedVariableRepo;

        public CompileVariableAssignmentService(IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            _stackLocatedVariableRepo = stackLocatedVariableRepo;
        }

        /// <summary>
        /// Handles scalar targets and also whole-array targets. The target name must exist in
        /// programEnvironment, otherwise a CompilationException is thrown.
        /// </summary>
        public NetworkOperationsCollection CompileBySimpleType(StType targetType, AssignmentStatement aStm,
                            ProgramEnvironment programEnvironment, NetworkOperationsCollection networkOperations,
                            ProgramNetwork programNetwork)
        {
            NetworkOperationsCollection CompileStackVariable()
            {
                // The address is read before any operation is added in this method, so it uses the
                // StackDelta of the code emitted so far.
                ushort varAddress = (ushort)(_stackLocatedVariableRepo.GetStackPosition(
                                                aStm.Target.Identifier, programNetwork) + networkOperations.StackDelta);

                switch (targetType)
                {
                    case ArrayType arrayType:
                        ushort arraySize = (ushort)arrayType.GetLength();

                        // The array is copied into the variable's slots with a movement of 0, and
                        // MultiDrop then removes arraySize values. A 3-element array therefore
                        // nets -3, matching the +3 of a whole-array read.
                        networkOperations.Add(new MultiargPrefixOperation(OpCode.StackToStack,
                                                new ushort[] { 0, varAddress, arraySize }, 0, aStm.Line));
                        networkOperations.Add(new PrefixOperation(OpCode.MultiDrop, arraySize, -arraySize, aStm.Line));
                        break;

                    // Only the types accepted by IsSimpleType are stored with SPut. Any other
                    // non-array type throws NotSupportedException.
                    case StType _ when IsSimpleType(targetType):
                        networkOperations.Add(new PrefixOperation(OpCode.SPut, varAddress, -1, aStm.Line));
                        break;

                    default:
                        throw new NotSupportedException();
                };

                return networkOperations;
            }

            NetworkOperationsCollection CompileFunctionBlockVariable(FunctionBlockTemplateVariable functionBlockVariable)
            {
                // Consumes one value per array element, or one value for a scalar.
                int stackMovement = functionBlockVariable.Type is ArrayType arrayType ? -arrayType.GetLength() : -1;

                networkOperations.Add(new AttributedOperation(
                            OpCode.SaveI, VariableAttribute.FromType(targetType,
                            VariableParameterTypes.Untyped), (ushort)functionBlockVariable.Index,
                                                       stackMovement, aStm.Line));

                return networkOperations;
            }

            var variable = programEnvironment.GetVariable(aStm.Target.Identifier) ??
                            throw new CompilationException();

            // The function block arm must come first, because Variable _ matches every non-null
            // variable.
            return variable switch
            {
                FunctionBlockTemplateVariable functionBlockVariable => CompileFunctionBlockVariable(functionBlockVariable),

                Variable _ => CompileStackVariable(),

                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Stores one array element. Both store opcodes record -2, so two stack values are
        /// consumed. An unknown target name throws CompilationException.
        /// </summary>
        public NetworkOperationsCollection CompileByArrayType(ArrayType targetType, AssignmentStatement aStm,
                        ProgramEnvironment environment, NetworkOperationsCollection networkOperations,
                        ProgramNetwork programNetwork)
        {
            var variable = environment.GetVariable(aStm.Target.Identifier) ??
                        throw new CompilationException();

            var attribute = VariableAttribute.FromType(targetType, VariableParameterTypes.Untyped);

            void CompileStackVariable()
            {
                ushort varAddress = (ushort)(_stackLocatedVariableRepo.GetStackPosition(variable.Name, programNetwork) + networkOperations.StackDelta);

                networkOperations.Add(new AttributedOperation(OpCode.RsPut, attribute, varAddress, -2, aStm.Line));
            }

            void CompileFunctionBlockVariable(FunctionBlockTemplateVariable functionBlockVariable)
            {
                networkOperations.Add(new AttributedOperation(OpCode.RSaveI,
                    attribute, (ushort)functionBlockVariable.Index, -2, aStm.Line));
            }

            // Any variable that is not a function block template variable, of whatever subtype, is
            // treated as stack-located.
            switch (variable)
            {
                case FunctionBlockTemplateVariable fbVariable:
                    CompileFunctionBlockVariable(fbVariable);
                    break;

                default:
                    CompileStackVariable();
                    break;
            };

            return networkOperations;
        }

        /// <summary>
        /// Writes a member of another function block instance. The instance id is pushed (+1), and
        /// SaveIEx then consumes the id plus the value: -2 for a scalar and -1 minus the length for
        /// an array. A scalar nets -1, and a 4-element array nets +1 -5 = -4, the same as a local
        /// store.
        /// </summary>
        public void CompileFunctionBlockVariableFromOutside(VariableAsFunctionBlockInstance variableAsFbInstance,
                                FunctionBlockTemplateVariable fbVariable, ISyntaxNode node, 
                                NetworkOperationsCollection networkOperations)
        {
            networkOperations.Add(new AttributedOperation(
            OpCode.LoadI, VariableAttribute.FromType(StType.Int,
            VariableParameterTypes.Untyped), (ushort)variableAsFbInstance.Index,
                                   1, node.Line));

            int stackMovement = fbVariable.Type is ArrayType arrayType ? -1 - arrayType.GetLength()
                                                                         : -2;
            networkOperations.Add(new AttributedOperation(
                        OpCode.SaveIEx, VariableAttribute.FromType(fbVariable.Type,
                        VariableParameterTypes.Untyped), (ushort)fbVariable.Index,
                                                   stackMovement, node.Line));
        }

        /// <summary>
        /// The id push (+1) is followed by RSaveIEx consuming three values, so the net change is
        /// -2, the same as a local element store in CompileByArrayType.
        /// </summary>
        public void CompileFunctionBlockArrayVariableElementFromOutside(VariableAsFunctionBlockInstance variableAsFbInstance,
                                FunctionBlockTemplateVariable fbVariable, ISyntaxNode node,
                                NetworkOperationsCollection networkOperations)
        {
            networkOperations.Add(new AttributedOperation(
                        OpCode.LoadI, VariableAttribute.FromType(StType.Int,
                        VariableParameterTypes.Untyped), (ushort)variableAsFbInstance.Index,
                                                    1, node.Line));

            networkOperations.Add(new AttributedOperation(OpCode.RSaveIEx,
                                VariableAttribute.FromType(fbVariable.Type, VariableParameterTypes.Untyped),
                                (ushort)fbVariable.Index, -3, node.Line));
        }

        /// <summary>
        /// DateTimeSince2000 is compared with AreEquivalent instead of ==, so any equivalent type
        /// instance also counts as simple.
        /// </summary>
        private static bool IsSimpleType(StType type) =>
            type == StType.Int || type == StType.Bool || type == StType.Real ||
            type == StType.Time || type.AreEquivalent(StType.DateTimeSince2000);
    }
}
