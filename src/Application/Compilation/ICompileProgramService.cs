/*
 * Contract for compiling: Compile takes the module's environment plus repositories for
 * network-located functions, function blocks, array ranges and stack variables, and returns a
 * CompileProgramResult.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Application.Compilation;

public interface ICompileProgramService
{
    CompileProgramResult Compile(ProgramEnvironment moduleEnviorment,
        INetworkLocatedFunctionRepository networkLocatedFunctionRepo,
        INetworkLocatedFunctionBlockRepository networkLocatedFunctionBlockRepo,
        IVariableArrayRangeRepository variableArrayRangeRepo,
        IStackLocatedVariableRepository stackLocatedVariableRepo);
}
