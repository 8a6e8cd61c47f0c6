using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    /// <summary>
    /// Six-byte operation with fixed raw operation 108 and stack movement -1: the base bytes first,
    /// then a two-byte network label argument.
    /// </summary>
    public sealed class FunctionBlockInstanceOperation : Operation
    {
        private readonly int _programNetwork;

        internal FunctionBlockInstanceOperation(int programNetwork, int sourceLine)
            : base(108, -1, sourceLine)
        {
            _programNetwork = programNetwork;
        }

        public override ushort Size => 6;

        public override IEnumerable<byte> Emit()
        {
            // The network number is cast to ushort, so values above 65535 wrap silently.
            return base.Emit().Concat(BitConverter.GetBytes(FbLabelData.FromNetworkNumberOnly((ushort)_programNetwork)
                .ToArgument()));
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return _programNetwork;

            foreach (var item in base.GetEqualityAttributes())
            {
                yield return item;
            }
        }

        public override string ToString()
        {
            return $"{nameof(FunctionBlockInstanceOperation)} " +
                $"[ProgramNetwork={_programNetwork}, " +
                $"{nameof(RawOperation)}=0x{RawOperation:X}]";
        }
    }
}
