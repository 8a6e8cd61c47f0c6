/*
 * Stack cell that refers to one element of an array variable by variable name and element index;
 * equality covers both.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    internal sealed class SimulationStackArrayVariable : SimulationStackCell
    {
        public VariableName VariableName { get; }
        public int ElementIndex { get; }

        public SimulationStackArrayVariable(VariableName variableName, int elementIndex)
        {
            this.VariableName = variableName;
            this.ElementIndex = elementIndex;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return this.VariableName;
            yield return this.ElementIndex;
        }

        public override string ToString()
        {
            // Parent Fb1, name Arr and index 3 print as Fb1.Arr[3].
            return $"{this.VariableName.ParentName}.{this.VariableName.Name}[{this.ElementIndex}]";
        }
    }
}
