/*
 * Represents one compiled instruction that carries a variable attribute and a 16-bit argument. It
 * writes both ahead of the bytes produced by the base Operation, and compares by value using these
 * two fields plus whatever the base contributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    /// <summary>
    /// Eight-byte operation: four bytes of attribute value, two bytes of argument, then the base
    /// two bytes, whose exact layout is set by Operation.
    /// </summary>
    internal class AttributedOperation : Operation
    {
        public OpCode OpCode { get; }
        public VariableAttribute Attribute { get; }
        public ushort Argument { get; }

        public override ushort Size => 8;

        public AttributedOperation(OpCode opCode, VariableAttribute attribute, ushort argument,
            int stackMovement, int sourceLine)
            : base((ushort)opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
            Attribute = attribute;
            Argument = argument;
        }

        /// <summary>
        /// BitConverter writes in the host's byte order, so on a little-endian machine an Argument
        /// of 0x1234 is emitted as 0x34, 0x12, after the attribute bytes and before the base bytes.
        /// </summary>
        public override IEnumerable<byte> Emit()
        {
            return BitConverter.GetBytes(Attribute.Value)
                .Concat(BitConverter.GetBytes(Argument))
                .Concat(base.Emit());
        }

        public override string ToString()
        {
            return $"{nameof(AttributedOperation)} " +
                $"[{nameof(Attribute)}=0x{Attribute.Value:X}, " +
                $"{nameof(Argument)}=0x{Argument:X}, " +
                $"{nameof(OpCode)}={OpCode}, " +
                $"{nameof(RawOperation)}=0x{RawOperation:X}, " +
                $"{nameof(StackMovement)}={StackMovement}]";
        }

        /// <summary>
        /// OpCode has no entry of its own here; it reaches the base only as the raw ushort passed
        /// to its constructor.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Argument;
            yield return Attribute;

            foreach (var item in base.GetEqualityAttributes())
            {
                yield return item;
            }
        }
    }
}
