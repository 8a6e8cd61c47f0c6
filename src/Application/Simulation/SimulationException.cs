/*
 * An exception for simulation failures that also records the number of the network executing when
 * it was raised. The serialization constructor does not set that number, so it stays 0.
 */
using System.Runtime.Serialization;

namespace Jalmenex.STLanguage.Application.Simulation;

public class SimulationException : Exception
{
    public int ExecutingNetworkNumber { get; }

    public SimulationException(string message, int executingNetworkNumber) : base(message)
    {
        ExecutingNetworkNumber = executingNetworkNumber;
    }

    public SimulationException(string message, Exception innerException, int executingNetworkNumber) : base(message, innerException)
    {
        ExecutingNetworkNumber = executingNetworkNumber;
    }

    protected SimulationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
}
