namespace Jalmenex.STLanguage.Domain.Simulation;

/// <summary>
/// Result of executing one p-code instruction.
/// </summary>
public enum SimulationResult
{
    InProgress,
    Completed
}
