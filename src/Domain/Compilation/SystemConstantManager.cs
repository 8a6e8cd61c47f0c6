/*
 * Holds a fixed list of four named float constants, built once by the static constructor and
 * exposed read-only.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    internal static class SystemConstantManager
    {
        public static IReadOnlyCollection<SystemConstant> SystemConstants { get; }

        static SystemConstantManager()
        {
            // Math.PI and Math.E are doubles narrowed to float, so CONST.PI holds about 3.1415927
            // rather than the full double value.
            SystemConstants = new List<SystemConstant>
            {
                new SystemFloatConstant("CONST.PI", (float)System.Math.PI),
                new SystemFloatConstant("CONST.E", (float)System.Math.E),
                new SystemFloatConstant("CONST.POS_INF", float.PositiveInfinity),
                new SystemFloatConstant("CONST.NEG_INF", float.NegativeInfinity)
            };
        }
    }
}
