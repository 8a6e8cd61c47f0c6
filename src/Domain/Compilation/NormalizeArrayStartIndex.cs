/*
 * Rebases an index into a one-dimensional array whose range does not start at zero by appending
 * operations that subtract the start. For ARRAY[3..10], index 5 becomes 5 minus 3, that is 2.
 */
using System.Linq;
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain.Compilation.Operations;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class NormalizeArrayStartIndex
    {
        public void Normalize(NetworkOperationsCollection networkOperations, ArrayType targetType, int line)
        {
            // Single throws unless the array has exactly one range.
            var arrayStartIndex = (uint)targetType.Ranges.Single().Start;

            if (arrayStartIndex > 0)
            {
                networkOperations.Add(new PostfixOperation(OpCode.StackLoad, arrayStartIndex, 1, line));
                networkOperations.Add(new SimpleOperation(OpCode.Sub, -1, line));
            }
        }
    }
}
