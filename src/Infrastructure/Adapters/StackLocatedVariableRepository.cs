/*
 * Maps each program network to its stack-located variables keyed by lower-cased name, so lookups
 * ignore case; GetStackPosition resolves a variable's stack position within one network.
 */
using Jalmenex.STLanguage.Backend;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Properties;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public sealed class StackLocatedVariableRepository : IStackLocatedVariableRepository
    {
        private readonly Dictionary<ProgramNetwork, Dictionary<string, StackLocatedVariable>> _variables = new Dictionary<ProgramNetwork, Dictionary<string, StackLocatedVariable>>();

        public void Store(StackLocatedVariable variable, ProgramNetwork programNetwork)
        {
            if (this._variables.TryGetValue(programNetwork, out var networkVaribles))
            {
                // Keys are lower-cased, so storing Count and then COUNT in the same network keeps
                // only the second variable.
                networkVaribles[variable.Name.ToLowerInvariant()] = variable;
            }
            else
            {
                this._variables[programNetwork] = new Dictionary<string, StackLocatedVariable>()
                {
                    { variable.Name.ToLowerInvariant(), variable }
                };
            }
        }

        public int GetStackPosition(string variableName, ProgramNetwork programNetwork)
        {
            // A missing network and a missing variable both throw a CompilationException naming
            // the variable as requested.
            if (!this._variables.TryGetValue(programNetwork, out var variables) || !variables.TryGetValue(variableName.ToLowerInvariant(), out var variable))
            {
                throw new CompilationException(Resources.ProgramError_VariableIsNotDeclared.Format(variableName));
            }

            return variable.StackPosition;
        }
    }
}
