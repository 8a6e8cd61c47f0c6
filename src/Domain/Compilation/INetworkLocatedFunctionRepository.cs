/*
 * Stores network-located functions; the lookup by ProgramNetwork gives a nullable result.
 */
using Jalmenex.STLanguage.Backend.Environments;

namespace Jalmenex.STLanguage.Domain.Compilation;

public interface INetworkLocatedFunctionRepository
{
    void Store(NetworkLocatedFunction function);

    NetworkLocatedFunction? GetByProgramNetwork(ProgramNetwork programNetwork);
}
