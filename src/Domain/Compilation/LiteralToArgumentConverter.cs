/*
 * Turns literals into 32-bit machine arguments: a float keeps its exact IEEE 754 bit pattern, so
 * 1.0f gives 0x3F800000, and a bool gives 1 or 0.
 */
using System;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    internal class LiteralToArgumentConverter
    {
        public static uint From(float value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
        }

        internal static uint From(bool value)
        {
            return value ? 1U : 0U;
        }
    }
}
