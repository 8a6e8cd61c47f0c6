/*
 * Stack cell that refers to a variable by name, so its value is looked up in the simulation
 * environment when resolved rather than stored; ToString prints Parent.Name.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    internal sealed class SimulationStackVariable : SimulationStackCell
    {
        public VariableName VariableName { get; }

        public SimulationStackVariable(VariableName variableName)
        {
            this.VariableName = variableName;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return this.VariableName;
        }

        public override string ToString()
        {
            return this.VariableName.ParentName + "." + this.VariableName.Name;
        }
    }
}
