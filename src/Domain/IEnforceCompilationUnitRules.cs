using Jalmenex.STLanguage.Domain.Compilation;
using StParser;

namespace Jalmenex.STLanguage.Domain;

/// <summary>
/// A rule over a whole compilation unit; yields the errors of the unit that break it.
/// </summary>
public interface IEnforceCompilationUnitRules
{
    IEnumerable<ProgramError> EnforceTo(CompilationUnit unit);
}
