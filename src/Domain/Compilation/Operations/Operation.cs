/*
 * Base class of compiled instructions. It holds a 16-bit code, the net stack change and a source
 * line, and emits the code as two bytes with bit 15 set. Subclasses change Size and Emit to add
 * arguments. Equality compares code, stack movement, source line and size.
 */
using System;
using System.Collections.Generic;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public abstract class Operation : ValueObject<Operation>
    {
        // mask bit


        private const ushort OperationMask = 1 << 15;
        private readonly ushort _code;

        public int StackMovement { get; }

        public int SourceLine { get; }

        /// <summary>
        /// Two bytes, matching the code word that the base Emit writes.
        /// </summary>
        public virtual ushort Size => sizeof(ushort);


        /// <summary>
        /// Sets bit 15 without changing _code, so code 0x0012 becomes 0x8012; a code that already
        /// has bit 15 set is unchanged.
        /// </summary>
        protected ushort RawOperation => (ushort) (_code | OperationMask);


        internal Operation(ushort code,
                           int stackMovement,
                           int sourceLine)
        {
            _code = code;
            StackMovement = stackMovement;
            SourceLine = sourceLine;
        }


        public virtual IEnumerable<byte> Emit()
        {
            // BitConverter uses the machine's byte order, so on a little-endian host 0x8012 is
            // written as 0x12 then 0x80.
            return BitConverter.GetBytes(RawOperation);
        }

        public override string ToString()
        {
            return $"{nameof(Operation)} [{nameof(RawOperation)}=0x{RawOperation:X}, {nameof(StackMovement)}={StackMovement}]";
        }


        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return _code;
            yield return StackMovement;
            yield return SourceLine;
            yield return Size;
        }
    }
}
