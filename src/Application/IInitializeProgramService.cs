/*
 * A single call maps an InitializeProgramRequest to an InitializeProgramResponce.
 */
using Jalmenex.STLanguage.Application.BoundaryObjects;

namespace Jalmenex.STLanguage.Application;

public interface IInitializeProgramService
{
    InitializeProgramResponce Initialize(InitializeProgramRequest request);
}
