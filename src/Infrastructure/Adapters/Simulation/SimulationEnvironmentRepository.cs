/*
 * Keeps simulation environments in memory, keyed by source file id so that each id has at most one
 * environment, and lets callers store, look one up, remove one or clear all.
 */
using Jalmenex.STLanguage.Domain.Simulation;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Infrastructure.Adapters.Simulation
{
    public class SimulationEnvironmentRepository : ISimulationEnvironmentRepository
    {
        private readonly Dictionary<string, SimulationEnvironment> _environments = new Dictionary<string, SimulationEnvironment>();

        public void Store(SimulationEnvironment environment)
        {
            // Dictionary.Add throws an ArgumentException when the id is already stored, so an
            // environment must be removed before it can be replaced.
            _environments.Add(environment.SourceFileId, environment);
        }

        public SimulationEnvironment LoadBySourceFileId(string sourceFileId)
        {
            if (!_environments.TryGetValue(sourceFileId, out var environment))
            {
                // An unknown id yields null instead of an exception.
                return null;
            }
            return environment;
        }

        public void RemoveBySourceFileId(string sourceFileId)
        {
            _environments.Remove(sourceFileId);
        }

        public void Clear()
        {
            _environments.Clear();
        }
    }
}
