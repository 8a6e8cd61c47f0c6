/*
 * The single method, AnalyseUnit, takes one compilation unit and returns no value.
 */
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Domain;

public interface IAnalyseNameOverlappingErrorExistanceService
{
    void AnalyseUnit(CompilationUnit unit);
}
