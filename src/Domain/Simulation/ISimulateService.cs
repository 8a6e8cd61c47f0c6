/*
 * SimulateFunction returns result bytes for a source file; SimulateFunctionBlock also takes a
 * block instance id and returns nothing.
 */
using Jalmenex.STLanguage.Domain.BoundaryObjects;

namespace Jalmenex.STLanguage.Domain.Simulation;

public interface ISimulateService
{
    IReadOnlyCollection<byte> SimulateFunction(SimulationData data, string sourceFileId);

    void SimulateFunctionBlock(SimulationData data, string sourceFileId, int functionBlockInstanceId);
}
