namespace Jalmenex.STLanguage.Domain.Compilation.Operations;

/// <summary>
/// P-code operation codes. Operation emits a code as the word (value | 0x8000); SimulateService
/// treats words below 0x8000 as data, matches words from 0x8F00 up as they are and masks lower
/// ones with 0x7FFF. Every value here is below 0x0F00, so the emitted word masks back to it.
/// CallFb is 108, the raw code that FunctionBlockInstanceOperation emits.
/// </summary>
public enum OpCode : ushort
{
    // Control flow.
    End = 0x00,
    Goto = 0x01,
    JumpNot = 0x02,
    Call = 0x03,
    RetFunc = 0x04,
    RetFb = 0x05,
    Enter = 0x06,
    Exit = 0x07,

    // Stack.
    StackLoad = 0x10,
    SGet = 0x11,
    SPut = 0x12,
    StackToStack = 0x13,
    MultiPush = 0x14,
    MultiDrop = 0x15,
    Drop = 0x16,
    Dup = 0x17,
    Swap = 0x18,
    Sel = 0x19,
    RsGet = 0x1A,
    RsPut = 0x1B,

    // Integer arithmetic and comparison.
    Add = 0x20,
    Sub = 0x21,
    Mul = 0x22,
    Div = 0x23,
    Mod = 0x24,
    Eq = 0x28,
    NEq = 0x29,
    Gt = 0x2A,
    Ge = 0x2B,
    Lt = 0x2C,
    Le = 0x2D,

    // Float arithmetic and comparison.
    FAdd = 0x30,
    FSub = 0x31,
    FMul = 0x32,
    FDiv = 0x33,
    FPow = 0x34,
    FAbs = 0x35,
    FEq = 0x38,
    FGt = 0x39,
    FGe = 0x3A,
    FLt = 0x3B,
    FLe = 0x3C,

    // Logic and bits.
    And = 0x40,
    Or = 0x41,
    Xor = 0x42,
    Not = 0x43,
    FirstBit = 0x44,
    LShift = 0x45,
    RShift = 0x46,
    Extract = 0x47,
    PutBit = 0x48,
    Code32 = 0x49,
    Decode32 = 0x4A,
    ToBit = 0x4B,

    // Conversions and clock.
    UlongToFloat = 0x50,
    FloatToUlong = 0x51,
    GetTime = 0x52,
    GetDateTime = 0x53,

    // Function block instances.
    LoadI = 0x60,
    SaveI = 0x61,
    LoadIEx = 0x62,
    SaveIEx = 0x63,
    RLoadI = 0x64,
    RSaveI = 0x65,
    RLoadIEx = 0x66,
    RSaveIEx = 0x67,
    CallFb = 108
}
