/*
 * Pairs a function with the program network it is placed in and the stack-located variables it
 * uses, and gives the network to the Entity base as its unique attribute.
 */
using Jalmenex.STLanguage.Domain;
using System.Collections.Generic;
using System.Linq;
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;

namespace Jalmenex.STLanguage.Backend.Environments
{
    public class NetworkLocatedFunction : Entity<ProgramNetwork>
    {
        internal NetworkLocatedFunction(IFunction function, ProgramNetwork network,
            IEnumerable<StackLocatedVariable> variables)
        {
            // The variable sequence is copied into a list once, so reading Variables later does
            // not re-run a deferred query.
            Variables = variables.ToList();
            Function = function;
            ProgramNetwork = network;
        }

        public IFunction Function { get; }
        public ProgramNetwork ProgramNetwork { get; }
        public List<StackLocatedVariable> Variables { get; }

        protected override ProgramNetwork GetUniqueAttribute() => this.ProgramNetwork;
    }
}
