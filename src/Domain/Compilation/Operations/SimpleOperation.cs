/*
 * An instruction with no argument. It emits only the two-byte code word from Operation and adds a
 * typed OpCode and its own text form.
 */
namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public sealed class SimpleOperation
        : Operation
    {
        public OpCode OpCode { get; }


        internal SimpleOperation(OpCode opCode,
                                 int stackMovement,
                                 int sourceLine)
            : base((ushort) opCode, stackMovement, sourceLine)
        {
            OpCode = opCode;
        }
        
        public override string ToString()
        {
            return $"{nameof(SimpleOperation)} [{nameof(OpCode)}={OpCode} 0x{RawOperation:X}]";
        }
    }
}
