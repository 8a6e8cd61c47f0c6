/*
 * Contract for adding units. AddNewFunction and AddNewFunctionBlock return FunctionData or
 * FunctionBlockData for a source file id, taking a CompilationUnitUpdatedEvent handler.
 * AddBySources takes function and function block documents separately.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Application.Compilation;

public interface IAddCompilationUnitService
{
    FunctionData AddNewFunction(string sourceFileId,
        IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler);

    FunctionBlockData AddNewFunctionBlock(string sourceFileId,
        IDomainEventHandler<CompilationUnitUpdatedEvent> unitUpdatedEventHandler);

    void AddBySources(IEnumerable<UserSourceDocument> functions, IEnumerable<UserSourceDocument> functionBlocks);
}
