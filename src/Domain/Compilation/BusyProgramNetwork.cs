/*
 * Pairs a unit name with a program network as an immutable value; ToString prints both for
 * diagnostics.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public class BusyProgramNetwork : DomainTemplates.ValueObject<BusyProgramNetwork>
    {
        public string UnitName { get; }

        public ProgramNetwork Network { get; }

        public BusyProgramNetwork(string unitName, ProgramNetwork network)
        {
            UnitName = unitName;
            Network = network;
        }

        public override string ToString()
        {
            return $"{nameof(BusyProgramNetwork)} [{nameof(UnitName)}={UnitName}, {nameof(Network)}={Network}]";
        }

        /// <summary>
        /// Equality covers both properties, so the same network under another unit name is a
        /// different value.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return this.Network;
            yield return this.UnitName;
        }
    }
}
