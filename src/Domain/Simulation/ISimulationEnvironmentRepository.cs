namespace Jalmenex.STLanguage.Domain.Simulation;

/// <summary>
/// Simulation environments by source file; src has no caller of it yet, so it declares no member.
/// </summary>
public interface ISimulationEnvironmentRepository
{
}
