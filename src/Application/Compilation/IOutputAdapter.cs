using Jalmenex.STLanguage.Application.BoundaryObjects;

namespace Jalmenex.STLanguage.Application.Compilation;

/// <summary>
/// Tells the outside world (editor, runtime) that a unit was added or changed. The library's
/// caller hands it in.
/// </summary>
public interface IOutputAdapter
{
    void NotifyOnFunctionChanged(FunctionData functionData);

    void NotifyOnFunctionBlockChanged(FunctionBlockData functionBlockData);
}
