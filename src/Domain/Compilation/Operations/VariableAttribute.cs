/*
 * Packs a variable's descriptor into a 32-bit word. Each field marked with BitfieldLength takes
 * that many bits, placed from bit 0 upward in the order reflection returns the fields. FromType
 * builds a descriptor from a parser type. GetArraySize reads the array size back out of a packed
 * value.
 */
using System;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation.Operations
{
    public readonly struct VariableAttribute
    {
        public uint Value
        {
            get
            {
                // Taken in declaration order, the layout is: VariableSize in bits 0-6, MustBeZero
                // in 7, Type in 8-10, Reserv in 11-15, ArraySize in 16-30 and MustBeZero2 in 31.
                // Size 4, a Type value of 0 and array size 10 pack to 0x000A0004.
                int offset = 0;
                int calculatedValue = 0;
                foreach (System.Reflection.FieldInfo field in typeof(VariableAttribute).GetFields())
                {
                    foreach (BitfieldLengthAttribute attribute in (BitfieldLengthAttribute[]) field
                        .GetCustomAttributes(typeof(BitfieldLengthAttribute), false))
                    {
                        // Values are ORed in unmasked, so each must fit its width to leave its
                        // neighbours intact; a VariableSize of 128 would set bit 7.
                        calculatedValue |= Convert.ToInt32(field.GetValue(this)) << offset;
                        offset += Convert.ToInt32(attribute.Length);
                    }
                }

                // A negative total, which only bit 31 can produce, makes Convert.ToUInt32 throw
                // OverflowException.
                return Convert.ToUInt32(calculatedValue);
            }
        }
        [BitfieldLengthAttribute(7)]
        public readonly int VariableSize;
        [BitfieldLengthAttribute(1)]
        public readonly int MustBeZero;
        [BitfieldLengthAttribute(3)]
        public readonly VariableParameterTypes Type;
        [BitfieldLengthAttribute(5)]
        public readonly int Reserv;
        [BitfieldLengthAttribute(15)]
        public readonly int ArraySize;

        [BitfieldLengthAttribute(1)]
        public readonly int MustBeZero2;

        public VariableAttribute(int variableSize,
                                 VariableParameterTypes type,
                                 int arraySize)
        {
            VariableSize = variableSize;
            Type = type;
            ArraySize = arraySize;
            // A struct constructor must assign every field, so the reserved and must-be-zero bits
            // are set to 0 here.
            MustBeZero = MustBeZero2 = Reserv = 0;
        }


        /// <summary>
        /// For an array, records the element size and the total element count from GetLength. For a
        /// basic type, records its size with array size 0. Any other type throws
        /// NotSupportedException.
        /// </summary>
        internal static VariableAttribute FromType(StType stType, VariableParameterTypes type = VariableParameterTypes.Untyped)
        {
            if (stType is ArrayType arrayType)
            {
                return new VariableAttribute(StType.SizeOf(arrayType.ElementType), type, arrayType.GetLength());
            }

            if (IsBasicType(stType))
            {
                return new VariableAttribute(StType.SizeOf(stType), type, 0);
            }

            throw new NotSupportedException();
        }


        public static uint GetArraySize(uint rawValue)
        {
            // Reads bits 16-31, which include MustBeZero2 at bit 31. For the packed value
            // 0x000A0004 the result is 10.
            return (rawValue >> 16) & ushort.MaxValue;
        }


        internal static bool IsBasicType(StType type)
        {
            // Int, Bool, Real and Time are compared with ==, while DateTimeSince2000 is matched
            // through AreEquivalent.
            return type == StType.Int
                   || type == StType.Bool
                   || type == StType.Real
                   || type == StType.Time
                   || type.AreEquivalent(StType.DateTimeSince2000);
        }


        [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
        internal sealed class BitfieldLengthAttribute
            : Attribute
        {
            private readonly uint _length;

            public BitfieldLengthAttribute(uint length)
            {
                _length = length;
            }
            
            public uint Length
            {
                get => _length;
            }
        }


    }
}
