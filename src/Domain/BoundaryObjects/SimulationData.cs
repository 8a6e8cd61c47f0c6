/*
 * Bundles a simulation environment with a current time value and a date-time. The properties are
 * init-only: they are set by the constructor or an object initializer and cannot change
 * afterwards.
 */
using System;
using Jalmenex.STLanguage.Domain.Simulation;

namespace Jalmenex.STLanguage.Domain.BoundaryObjects
{
    public class SimulationData
    {
        public SimulationEnvironment Environment { get; init; }

        public uint CurrentTime { get; init; }

        public DateTime CurrentDateTime { get; init; }

        public SimulationData(SimulationEnvironment environment,
                              uint time,
                              DateTime dateTime)
        {
            Environment = environment;
            CurrentTime = time;
            CurrentDateTime = dateTime;
        }
    }
}
