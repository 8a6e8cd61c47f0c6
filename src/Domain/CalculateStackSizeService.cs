/*
 * Estimates stack usage in slots. CalculateByType gives each listed scalar type one slot and each
 * array its element count, and the function and variable helpers add those numbers up.
 * CalculateStackSizeByIndependentNetworks walks a tree of program networks through the repository,
 * adding each network's own maximum to the largest total among its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain
{
    public class CalculateStackSizeService
    {
        /// <summary>
        /// Counts arguments, locals and the return type. For example, an INT argument, an
        /// ARRAY[0..9] local and a REAL result give 1 + 10 + 1 = 12.
        /// </summary>
        public int CalculateByFunction(IFunction function)
        {
            return function.Arguments.Concat(function.Locals)
                .Select(v => v.Type)
                .Append(function.Type)
                .Select(CalculateByType)
                .Sum();
        }

        /// <summary>
        /// Same sum as CalculateByFunction but without the locals, so the example there gives 1 + 1
        /// = 2.
        /// </summary>
        public int CalculateByFunctionArguments(IFunction function)
        {
            return function.Arguments
                .Select(v => v.Type)
                .Append(function.Type)
                .Select(CalculateByType)
                .Sum();
        }

        public int CalculateByFunctionBlock(FunctionBlockTemplate functionBlock)
        {
            return 0;
        }

        public int CalculateByVariables(IEnumerable<IVariable> variables)
        {
            return variables
                .Select(v => v.Type)
                .Select(CalculateByType)
                .Sum();
        }

        public int CalculateByType(StType type)
        {
            // For a single range 0..9 this gives 9 - 0 + 1 = 10 slots.
            if (type is ArrayType arrayType)
                return arrayType.Ranges.Sum(r => r.End - r.Start) + 1;
            if (type == StType.Real || type == StType.Bool || type == StType.AnyNumber || type == StType.Int || type == StType.Time || type.AreEquivalent(StType.DateTimeSince2000))
                return 1;
            // Any type not listed above throws NotSupportedException instead of returning a size.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Recursively calculate maximum stack size that might be used by given ProgramNetwork 
        /// </summary>
        public int CalculateStackSizeByIndependentNetworks(IReadOnlyCollection<IndependentNetwork> networks, ProgramNetwork parentNetwork, IProgramNetworkRepository programNetworkRepo)
        {
            // ToDictionary throws on a network listed twice. The lookup below throws if the
            // repository returns a child that is absent from this list.
            var networkToStackSize = networks.ToDictionary(
                n => n.ProgramNetwork,
                n => n.MaxStackSize);
            
            return CalculateMaxStackSizeForIndependentNetwork(parentNetwork, networkToStackSize, programNetworkRepo);
        }

        /// <summary>
        /// Children are combined by Max, not summed, and DefaultIfEmpty makes a leaf add 0. For
        /// example, a parent of 3 with leaf children of 2 and 5 gives 3 + 5 = 8.
        /// </summary>
        private static int CalculateMaxStackSizeForIndependentNetwork(ProgramNetwork parentNetwork, IReadOnlyDictionary<ProgramNetwork, int> networkToStackSize, IProgramNetworkRepository programNetworkRepo) => 
            networkToStackSize[parentNetwork] + programNetworkRepo.LoadByParent(parentNetwork)
                    .Select(item => CalculateMaxStackSizeForIndependentNetwork(item, networkToStackSize, programNetworkRepo))
                    .DefaultIfEmpty()
                    .Max();
    }
}
