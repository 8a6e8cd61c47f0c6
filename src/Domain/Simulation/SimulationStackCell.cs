/*
 * Abstract base for every value kept on the simulator stack, compared by value.
 */
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    public abstract class SimulationStackCell : ValueObject<SimulationStackCell>
    {
        protected SimulationStackCell() {}
    }
}
