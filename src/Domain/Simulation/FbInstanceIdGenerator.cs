/*
 * Hands out ids 1, 2, 3 and so on; after Reset the next id is 1 again.
 */
namespace Jalmenex.STLanguage.Domain.Simulation;

public sealed class FbInstanceIdGenerator
{
    private int _id;

    public int GenerateNextId()
    {
        return ++_id;
    }
    
    public void Reset()
    {
        _id = 0;
    }
}
