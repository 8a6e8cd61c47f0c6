/*
 * An instruction whose 32-bit argument follows the code word. Emit writes the two code bytes and
 * then four argument bytes, matching Size 6. Patch can overwrite the argument after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public class PostfixOperation
        : Operation
    {
        public OpCode OpCode { get; }


        /// <summary>
        /// The private setter means only Patch changes the argument once the operation is built.
        /// </summary>
        public uint Argument { get; private set; }

        public override ushort Size => 6;


        internal PostfixOperation(OpCode opCode,
                                  uint argument,
                                  int stackMovement,
                                  int sourceLine)
            : base((ushort) opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
            Argument = argument;
        }


        public override IEnumerable<byte> Emit()
        {
            IEnumerable<byte> opBase = base.Emit();
            IEnumerable<byte> argBytes = BitConverter.GetBytes(Argument);
            return opBase.Concat(argBytes);
        }

        /// <summary>
        /// Argument is part of equality, so patching changes how this operation compares with
        /// others.
        /// </summary>
        public void Patch(uint arg)
        {
            Argument = arg;
        }

        public override string ToString()
        {
            return $"{nameof(PostfixOperation)} [{nameof(Argument)}=0x{Argument:X}, {nameof(OpCode)}={OpCode} [0x{RawOperation:X}], {nameof(StackMovement)}={StackMovement}]";
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            foreach (object item in base.GetEqualityAttributes())
            {
                yield return item;
            }

            // Adds the argument to the base attributes, so two operations that differ only in
            // argument are not equal.
            yield return Argument;
            yield return Size;
        }
    }
}
