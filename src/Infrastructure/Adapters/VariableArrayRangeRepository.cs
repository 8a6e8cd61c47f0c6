/*
 * Records, for each program network, the array variables declared by a function or function block
 * and their single index range, so later steps can check whether a name is an array and get its
 * element count. A Store method must run for a network before sizes are queried for it. Names are
 * lowercased when stored and when looked up, so lookups ignore case.
 */
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Properties;
using StParser.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public sealed class VariableArrayRangeRepository : IVariableArrayRangeRepository
    {
        /// <summary>
        /// Storing the same network again replaces its whole inner name-to-range map.
        /// </summary>
        private readonly Dictionary<ProgramNetwork, Dictionary<string, ArrayRange>> _arrayRanges 
            = new Dictionary<ProgramNetwork, Dictionary<string, ArrayRange>>();
        private readonly ProgramEnvironment _moduleEnvironment;

        public VariableArrayRangeRepository(ProgramEnvironment moduleEnvironment)
        {
            _moduleEnvironment = moduleEnvironment;
        }

        public void StoreByFunction(NetworkLocatedFunction function)
        {
            // Single throws if an array declares more than one range, and ToDictionary throws if
            // two variables differ only by case.
            _arrayRanges[function.ProgramNetwork] = function
                .Function
                .Arguments
                .Concat(function.Function.Locals)
                .Select(v => (name: v.Name.ToLowerInvariant(), type: v.Type))
                .Where(v => v.type is ArrayType)
                .ToDictionary(v => v.name,
                              v => ((ArrayType)v.type).Ranges.Single());
        }

        public void StoreByFunctionBlock(NetworkLocatedFunctionBlock networkFunctionBlock)
        {
            // An unknown template name stops compilation with a CompilationException that has no
            // message.
            var functionBlockTemplate = _moduleEnvironment.GetFunctionBlockTemplate(networkFunctionBlock.FunctionBlockTemplateName)
                ?? throw new CompilationException();

            _arrayRanges[networkFunctionBlock.ProgramNetwork] = functionBlockTemplate.InputVariables
                .Concat(functionBlockTemplate.LocalVariables)
                .Concat(functionBlockTemplate.OutputVariables)
                .Select(v => (name: v.Name.ToLowerInvariant(), type: v.Type))
                .Where(v => v.type is ArrayType)
                .ToDictionary(v => v.name,
                              v => ((ArrayType)v.type).Ranges.Single());
        }

        public int GetArraySizeByVariableName(string variableName, ProgramNetwork programNetwork)
        {
            if (!_arrayRanges.TryGetValue(programNetwork, out var arrayVariables))
            {
                // A missing network means no Store call ran for it, so this is treated as misuse
                // rather than a source error.
                throw new InvalidOperationException();
            }

            if (!arrayVariables.TryGetValue(variableName.ToLowerInvariant(), out var arrayRange))
            {
                throw new CompilationException(Resources.ProgramError_VariableIsNotDeclared.Format(variableName));
            }
            // Ranges are inclusive: Start 1 and End 10 give 10 - 1 + 1 = 10 elements, and Start 0
            // and End 0 give 1.
            return arrayRange.End - arrayRange.Start + 1;
        }

        public bool ContainsByVariableName(string variableName, ProgramNetwork programNetwork)
        {
            return _arrayRanges.TryGetValue(programNetwork, out var arrayVariables)
                && arrayVariables.ContainsKey(variableName.ToLowerInvariant());
        }
    }
}
