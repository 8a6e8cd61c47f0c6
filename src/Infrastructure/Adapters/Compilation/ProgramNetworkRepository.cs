/*
 * Tracks which program network each unit occupies, by unit name ignoring case, and which networks
 * each parent network calls. New networks take the smallest positive number not yet in use.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Infrastructure.Adapters.Compilation;

public sealed class ProgramNetworkRepository : IProgramNetworkRepository
{
    private readonly Dictionary<string, BusyProgramNetwork> _programNetworks;
    private readonly Dictionary<ProgramNetwork, HashSet<ProgramNetwork>> _callingNetworks;
    
    public ProgramNetworkRepository()
    {
        _programNetworks = new Dictionary<string, BusyProgramNetwork>();
        _callingNetworks = new Dictionary<ProgramNetwork, HashSet<ProgramNetwork>>();
    }
    
    public ProgramNetwork? GetByStatementName(string name)
    {
        // Keys are lower-cased here and in Store, so the lookup does not depend on letter case.
        return _programNetworks.TryGetValue(name.ToLowerInvariant(), out var item) ? item.Network : null;
    }

    /// <summary>
    /// Scans 1, 2, 3 and so on for the first number no stored network holds; with networks 1, 2 and
    /// 4 stored it returns 3.
    /// </summary>
    public ProgramNetwork GetAvailableNetwork()
    {
        return new ProgramNetwork(Enumerable.Range(1, int.MaxValue)
            .First(item => _programNetworks.Values.All(n => n.Network.Number != item)));
    }

    public void Store(BusyProgramNetwork busyNetwork)
    {
        _programNetworks[busyNetwork.UnitName.ToLowerInvariant()] = busyNetwork;
    }

    public void StoreNetworkToCall(ProgramNetwork networkToCall, ProgramNetwork parent)
    {
        // Negative parent numbers are rejected; a HashSet per parent keeps each called network
        // once, according to ProgramNetwork equality.
        if (parent.Number < 0) throw new ArgumentException(nameof(parent));
        
        if (_callingNetworks.TryGetValue(parent, out var items))
        {
            items.Add(networkToCall);
        }
        else
        {
            _callingNetworks[parent] = [networkToCall];
        }
    }

    public IEnumerable<ProgramNetwork> LoadByParent(ProgramNetwork programNetwork)
    {
        // An unknown parent yields an empty sequence instead of null.
        return _callingNetworks.TryGetValue(programNetwork, out var items) ? items : [];
    }

    public void Clear()
    {
        _callingNetworks.Clear();
        _programNetworks.Clear();
    }
}
