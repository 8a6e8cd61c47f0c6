/*
 * Represents an instruction built on OpCode.CallFb with a stack movement of -1, whose argument is
 * a label made from a program network number alone. Emission, equality and display all depend on
 * that number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    /// <summary>
    /// Six-byte operation with fixed raw operation 108 and stack movement -1: the base bytes first,
    /// then a four-byte network label argument.
    /// </summary>
    public sealed class FunctionBlockInstanceOperation : Operation
    {
        private readonly int _programNetworkNumber;

        /// <summary>
        /// Internal, so only this assembly can create it; the network number is kept as an int and
        /// narrowed to ushort only when the bytes are emitted.
        /// </summary>
        internal FunctionBlockInstanceOperation(int programNetwork, int sourceLine)
            : base((ushort)OpCode.CallFb, -1, sourceLine)
        {
            _programNetworkNumber = programNetwork;
        }

        public override ushort Size => 6;

        /// <summary>
        /// Base bytes come first, then the bytes of the label argument from FbLabelData, written by
        /// BitConverter in the host's byte order.
        /// </summary>
        public override IEnumerable<byte> Emit()
        {
            return base.Emit().Concat(BitConverter.GetBytes(FbLabelData.FromNetworkNumberOnly((ushort)_programNetworkNumber)
                .ToArgument()));
        }

        /// <summary>
        /// The network number comes before the base items, so two instances that differ only in it
        /// are unequal.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return _programNetworkNumber;

            foreach (var item in base.GetEqualityAttributes())
            {
                yield return item;
            }
        }

        public override string ToString()
        {
            return $"{nameof(FunctionBlockInstanceOperation)} " +
                $"[ProgramNetwork={_programNetworkNumber}, " +
                $"{nameof(RawOperation)}=0x{RawOperation:X}]";
        }
    }
}
