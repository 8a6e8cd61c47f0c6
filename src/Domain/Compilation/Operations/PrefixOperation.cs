/*
 * An instruction whose 16-bit argument comes before the code word. Emit writes two argument bytes
 * and then two code bytes, four in all, as Size states. Unlike PostfixOperation, its argument is
 * fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    internal class PrefixOperation
        : Operation
    {
        public OpCode OpCode { get; }


        public ushort Argument { get; }

        public override ushort Size => 2 + 2;


        public PrefixOperation(OpCode opCode,
                               ushort argument,
                               int stackMovement,
                               int sourceLine)
            : base((ushort) opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
            Argument = argument;
        }


        public override IEnumerable<byte> Emit()
        {
            IEnumerable<byte> argBytes = BitConverter.GetBytes(Argument);
            IEnumerable<byte> opBase = base.Emit();
            // The argument goes first. Argument 0x0005 with raw code 0x8012 emits 05 00 12 80 on a
            // little-endian host.
            return argBytes.Concat(opBase);
        }

        public override string ToString()
        {
            return $"{nameof(PrefixOperation)} [{nameof(Argument)}=0x{Argument:X}, {nameof(OpCode)}={OpCode} [0x{RawOperation:X}], {nameof(StackMovement)}={StackMovement}";
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            foreach (object item in base.GetEqualityAttributes())
            {
                yield return item;
            }

            yield return Argument;
            yield return Size;
        }
    }
}
