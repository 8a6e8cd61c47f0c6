/*
 * Stores stack-located variables per program network and gives a variable's stack position by name
 * and network.
 */
namespace Jalmenex.STLanguage.Domain.Compilation;

public interface IStackLocatedVariableRepository
{
    void Store(StackLocatedVariable variable, ProgramNetwork programNetwork);

    int GetStackPosition(string variableName, ProgramNetwork programNetwork);
}
