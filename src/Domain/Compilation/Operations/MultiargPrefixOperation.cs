/*
 * Represents an instruction preceded by a variable-length list of 16-bit arguments. Its size, byte
 * output and equality all derive from that list and from the base Operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    internal class MultiargPrefixOperation : Operation
    {
        private readonly ushort[] _arguments;

        public OpCode OpCode { get; }
        public IReadOnlyList<ushort> Arguments => _arguments;

        /// <summary>
        /// Two bytes per argument plus two for the base bytes: three arguments give 3 * 2 + 2 = 8,
        /// and an empty array gives 2.
        /// </summary>
        public override ushort Size => (ushort)(_arguments.Length * 2 + 2);

        public MultiargPrefixOperation(OpCode opCode, ushort[] arguments, int stackMovement, int sourceLine)
            : base((ushort)opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
            // The caller's array is stored, not copied, so later changes to it alter Size and
            // Emit.
            _arguments = arguments;
        }

        public override IEnumerable<byte> Emit()
        {
            // Each argument is written as two bytes in host byte order, in list order; with no
            // arguments only the base bytes remain.
            return Arguments.SelectMany(arg => BitConverter.GetBytes(arg))
                .Concat(base.Emit());
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            foreach (var item in base.GetEqualityAttributes())
            {
                yield return item;
            }

            foreach (var arg in _arguments)
            {
                yield return arg;
            }

            yield return Size;
        }

        public override string ToString()
        {
            return $"Args: [{string.Join("] [", Arguments.Select(a => a.ToString("X")))}] " +
                $"{OpCode} [0x{RawOperation:X}] Stack: {StackMovement}";
        }
    }
}
