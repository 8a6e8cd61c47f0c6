/*
 * Simulation error carrying a ready-made message, created only within this assembly.
 */
namespace Jalmenex.STLanguage.Domain.Simulation;

public sealed class SimulationException : Exception
{
    internal SimulationException(string message) : base(message) { }
}
