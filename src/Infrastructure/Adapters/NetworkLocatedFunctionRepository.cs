/*
 * Keeps one network-located function per program network. Each Store also records the function's
 * array ranges and registers every variable with the stack-variable repository under that network,
 * so those repositories follow the stored functions. GetByProgramNetwork returns null for an
 * unknown network.
 */
using Jalmenex.STLanguage.Backend.Environments;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class NetworkLocatedFunctionRepository : INetworkLocatedFunctionRepository
    {
        private readonly IVariableArrayRangeRepository _variableArrayRangeRepo;
        private readonly IStackLocatedVariableRepository _stackLocatedVariableRepo;
        private readonly Dictionary<ProgramNetwork, NetworkLocatedFunction> _functions = new Dictionary<ProgramNetwork, NetworkLocatedFunction>();

        public NetworkLocatedFunctionRepository(
            IVariableArrayRangeRepository variableArrayRangeRepo,
            IStackLocatedVariableRepository stackLocatedVariableRepo)
        {
            this._variableArrayRangeRepo = variableArrayRangeRepo;
            this._stackLocatedVariableRepo = stackLocatedVariableRepo;
        }

        public void Store(NetworkLocatedFunction function)
        {
            this._functions[function.ProgramNetwork] = function;
            this._variableArrayRangeRepo.StoreByFunction(function);

            foreach (var variable in function.Variables)
            {
                this._stackLocatedVariableRepo.Store(variable, function.ProgramNetwork);
            }
        }

        public NetworkLocatedFunction GetByProgramNetwork(ProgramNetwork programNetwork)
        {
            return this._functions.TryGetValue(programNetwork, out var function) ? function : null;
        }


        /// <summary>
        /// Returns the dictionary's value collection itself; ProgramBuilder turns it into a
        /// dictionary keyed by network number after a successful compile.
        /// </summary>
        public IEnumerable<NetworkLocatedFunction> LoadAll() => this._functions.Values;
    }
}
