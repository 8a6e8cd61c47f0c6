/*
 * Stack cell holding a raw uint that the simulator stack returns unchanged when resolving it;
 * cells with equal values are equal.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    internal sealed class SimulationStackCallAdress : SimulationStackCell
    {
        public uint Value { get; }

        public SimulationStackCallAdress(uint value)
        {
            this.Value = value;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return this.Value;
        }

        public override string ToString()
        {
            return $"CallAdress = {this.Value}";
        }
    }
}
