/*
 * Holds the compiled p-code of a program, one PCodeNetwork per network number, plus a flat byte
 * image of each network built once at construction by emitting every operation in order.
 * HasNetwork and SelectNetwork look networks up, GetCode and GetCode32 read little-endian 16- and
 * 32-bit words from a network's byte image, and GetSourceLine maps a byte offset back to a source
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using Jalmenex.STLanguage.SourceModel;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    using DomainTemplates;
    using P = Properties.Resources;

    public class CompiledProgramCode : ValueObject<CompiledProgramCode>
    {
        /// <summary>
        /// Keeps the low 29 bits of an address and clears the top three, so 0x2000_0010 and
        /// 0x0000_0010 both read from byte offset 0x10.
        /// </summary>
        private const uint MaskPointerToIndex = 0b_0001_1111_1111_1111_1111_1111_1111_1111u;
        private readonly IReadOnlyDictionary<int, PCodeNetwork> _numberToNetwork;
        private readonly IReadOnlyDictionary<int, byte[]> _networkToCode;

        public IEnumerable<PCodeNetwork> Networks => this._numberToNetwork.Values;

        internal CompiledProgramCode(IEnumerable<PCodeNetwork> networks)
        {
            // Network numbers must be unique; ToDictionary throws ArgumentException on a
            // duplicate.
            this._numberToNetwork = networks.ToDictionary(n => n.ProgramNetwork.Number, n => n);
            this._networkToCode   = this._numberToNetwork.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Operations.SelectMany(op => op.Emit()).ToArray());
        }

        public bool HasNetwork(int network)
        {
            return this._networkToCode.ContainsKey(network);
        }

        public PCodeNetwork SelectNetwork(int networkNumber)
        {
            if (!this._numberToNetwork.TryGetValue(networkNumber, out var pcodeNetwork))
            {
                // Unlike GetCode and GetSourceLine, an unknown network here gives a
                // CompilationException naming the network number.
                throw new CompilationException(P.CompilerError_NetworkHasNotBeenCompiled.Format(networkNumber));
            }

            return pcodeNetwork;
        }

        /// <summary>
        /// Little-endian: bytes 0x34 then 0x12 at the masked offset give 0x1234. The network must
        /// be present, or the dictionary lookup throws KeyNotFoundException, and the offset plus
        /// one must lie within its code.
        /// </summary>
        public ushort GetCode(uint address, int network)
        {
            uint index = address & MaskPointerToIndex;
            var bytes = this._networkToCode[network];
            return Convert.ToUInt16((Convert.ToInt32(bytes[index + 1]) << 8) | Convert.ToInt32(bytes[index + 0]));
        }

        /// <summary>
        /// Same layout with four bytes: 0x78, 0x56, 0x34, 0x12 give 0x12345678, assembled from the
        /// highest byte down.
        /// </summary>
        public uint GetCode32(uint address, int network)
        {
            uint index = address & MaskPointerToIndex;
            var bytes = this._networkToCode[network];
            uint res = Convert.ToUInt32(bytes[index + 3]) << 8;
            res = (res | Convert.ToUInt32(bytes[index + 2])) << 8;
            res = (res | Convert.ToUInt32(bytes[index + 1])) << 8;

            return Convert.ToUInt32(bytes[index]) | res;
        }

        public int GetSourceLine(int networkNumber, int byteCodeIndex)
        {
            return this._numberToNetwork[networkNumber].GetSourceLineByByteCodeIndex(byteCodeIndex);
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            foreach (var kvp in _numberToNetwork)
            {
                yield return kvp.Key;
                yield return kvp.Value;

            }
            foreach (var kvp in _networkToCode)
            {
                yield return kvp.Key;
                yield return kvp.Value;
            }
        }
    }
}
