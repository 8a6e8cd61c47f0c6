namespace Jalmenex.STLanguage.Domain.Compilation
{
    /// <summary>
    /// Jump label: a network number and an operation offset, packed into one argument by
    /// ToArgument. Used for every jump target.
    /// </summary>
    internal readonly struct FbLabelData
    {
        public ushort NetworkNumber { get; }
        public ushort OpOffset { get; }

        public FbLabelData(ushort networkNumber, ushort opOffset)
        {
            NetworkNumber = networkNumber;
            OpOffset = opOffset;
        }

        /// <summary>
        /// An offset of zero points at the start of the network.
        /// </summary>
        internal static FbLabelData FromNetworkNumberOnly(ushort networkNumber) => 
            new FbLabelData(networkNumber, 0);

        /// <summary>
        /// Packs the network number into the low 16 bits and the op offset into the high 16 bits;
        /// example: network 2, offset 5 gives 0x00050002.
        /// </summary>
        public uint ToArgument() => NetworkNumber | (uint)(OpOffset << 16);
    }
}
