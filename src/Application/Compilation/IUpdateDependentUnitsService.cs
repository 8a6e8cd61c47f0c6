/*
 * UpdateUnit takes a compilation unit and a CompilationUnitUpdatedEvent handler, returning
 * nothing.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Application.Compilation;

public interface IUpdateDependentUnitsService
{
    void UpdateUnit(CompilationUnit unit, IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler);
}
