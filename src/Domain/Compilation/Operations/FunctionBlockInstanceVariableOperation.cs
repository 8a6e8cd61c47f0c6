/*
 * Represents an instruction that carries an opcode, a variable attribute, a function block
 * instance id and a variable index. Its bytes are laid out like AttributedOperation, with
 * VariableIndex in the argument slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public sealed class FunctionBlockInstanceVariableOperation : Operation
    {
        public OpCode OpCode { get; }
        public VariableAttribute Attribute { get; }
        public ushort FunctionBlockInstanceId { get; }
        public ushort VariableIndex { get; }

        /// <summary>
        /// Must agree with the total length that Emit produces.
        /// </summary>
        public override ushort Size => 8;

        public FunctionBlockInstanceVariableOperation(
            OpCode opCode,
            VariableAttribute attribute,
            ushort functionBlockInstanceId,
            ushort variableIndex,
            int stackMovement,
            int sourceLine)
            : base((ushort)opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
            FunctionBlockInstanceId = functionBlockInstanceId;
            VariableIndex = variableIndex;
            Attribute = attribute;
        }

        public override string ToString()
        {
            return $"{nameof(FunctionBlockInstanceVariableOperation)} " +
                $"[{nameof(OpCode)}={OpCode} 0x{RawOperation:X}, " +
                $"{nameof(FunctionBlockInstanceId)}={FunctionBlockInstanceId}, " +
                $"{nameof(VariableIndex)}={VariableIndex}, " +
                $"{nameof(StackMovement)}={StackMovement}]";
        }

        /// <summary>
        /// VariableIndex and Attribute come first, then the base items, so each of these fields
        /// takes part in the comparison.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return VariableIndex;
            yield return Attribute;

            foreach (var item in base.GetEqualityAttributes())
            {
                yield return item;
            }
        }

        /// <summary>
        /// Attribute value first, then VariableIndex as two bytes in host byte order, then the base
        /// bytes; for VariableIndex 5 on a little-endian machine the middle bytes are 0x05, 0x00.
        /// </summary>
        public override IEnumerable<byte> Emit() => BitConverter.GetBytes(Attribute.Value)
                .Concat(BitConverter.GetBytes(VariableIndex))
                .Concat(base.Emit());
    }
}
