/*
 * Stores array ranges taken from a network-located function or function block. Then, by variable
 * name and program network, it answers whether one is held and what its array size is.
 */
using Jalmenex.STLanguage.Backend.Environments;

namespace Jalmenex.STLanguage.Domain.Compilation;

public interface IVariableArrayRangeRepository
{
    void StoreByFunction(NetworkLocatedFunction function);

    void StoreByFunctionBlock(NetworkLocatedFunctionBlock networkFunctionBlock);

    int GetArraySizeByVariableName(string variableName, ProgramNetwork programNetwork);

    bool ContainsByVariableName(string variableName, ProgramNetwork programNetwork);
}
