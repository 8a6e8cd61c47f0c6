/*
 * Stores network-located function blocks; looking one up by name gives a nullable result.
 */
namespace Jalmenex.STLanguage.Domain.Compilation;

public interface INetworkLocatedFunctionBlockRepository
{
    void Store(NetworkLocatedFunctionBlock functionBlock);

    NetworkLocatedFunctionBlock? LoadByName(string functionBlockName);
}
