using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Domain;

/// <summary>
/// Network numbers of the compiled units and the call graph between their networks.
/// </summary>
public interface IProgramNetworkRepository
{
    void Clear();

    void Store(BusyProgramNetwork busyNetwork);

    ProgramNetwork? GetByStatementName(string name);

    ProgramNetwork GetAvailableNetwork();

    void StoreNetworkToCall(ProgramNetwork networkToCall, ProgramNetwork parent);

    IEnumerable<ProgramNetwork> LoadByParent(ProgramNetwork programNetwork);
}
