/*
 * Stack cell holding a literal uint, returned as is when the stack resolves it; cells with equal
 * values are equal and print as the number.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    internal sealed class SimulationStackConstant : SimulationStackCell
    {
        public uint Value { get; }

        public SimulationStackConstant(uint value)
        {
            this.Value = value;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return this.Value;
        }

        public override string ToString()
        {
            return this.Value.ToString();
        }
    }
}
