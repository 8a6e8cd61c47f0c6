/*
 * Keeps at most one network-located function block per program network, a later Store for the same
 * network replacing the earlier one. LoadByName scans all stored blocks for a template name
 * ignoring case, returning the first match in dictionary order or null.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class NetworkLocatedFunctionBlockRepository : INetworkLocatedFunctionBlockRepository
    {
        private readonly Dictionary<ProgramNetwork, NetworkLocatedFunctionBlock> _functionBlocks = new Dictionary<ProgramNetwork, NetworkLocatedFunctionBlock>();

        public void Store(NetworkLocatedFunctionBlock functionBlock)
        {
            this._functionBlocks[functionBlock.ProgramNetwork] = functionBlock;
        }

        public NetworkLocatedFunctionBlock LoadByName(string functionBlockName)
        {
            return this._functionBlocks.Values
               .FirstOrDefault(item => string.Equals(item.FunctionBlockTemplateName, functionBlockName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
