/*
 * Key of a variable index within a block instance, equal by value; the constructor takes the index
 * first.
 */
namespace Jalmenex.STLanguage.Domain.Simulation;

public readonly record struct FbVariableIdentificator
{
    public int VariableIndex { get; }
    public int FbInstanceId { get; }

    public FbVariableIdentificator(int variableId, int fbInstanceId)
    {
        VariableIndex = variableId;
        FbInstanceId = fbInstanceId;
    }
}
