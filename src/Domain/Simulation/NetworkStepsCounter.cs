/*
 * Keeps a stack of step budgets, one per network being simulated. Start pushes a budget of
 * 1,000,000, Stop pops it, and TryDecreaseSteps spends from the innermost budget, so a Start must
 * come before any decrease.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation;

public sealed class NetworkStepsCounter
{
    private class NetworkSteps
    {
        public int AvailableStepsCount { get; set; }

        public NetworkSteps(int availableStepsCount)
        {
            AvailableStepsCount = availableStepsCount;
        }
    }
    
    private const int MaxSimulationStepsPerNetwork = 1000000;
    private readonly Stack<NetworkSteps> _steps = new();

    public void StartCountNewNetworkSteps()
    {
        _steps.Push(new NetworkSteps(MaxSimulationStepsPerNetwork));
    }
    
    public void StopCountLastNetworkSteps()
    {
        _steps.Pop();
    }

    public bool TryDecreaseSteps()
    {
        // The comparison uses the value before decrementing, so exactly 1,000,000 calls succeed;
        // later calls return false while the count goes negative.
        return _steps.Peek().AvailableStepsCount-- > 0;
    }

    public void Reset()
    {
        _steps.Clear();
    }
}
