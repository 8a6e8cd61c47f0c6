/*
 * Domain event that carries only the source file id of a compilation unit that was updated.
 */
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public class CompilationUnitUpdatedEvent : DomainEvent
    {
        public string UpdatedUnitSourceFileId { get; }

        public CompilationUnitUpdatedEvent(string updatedUnitSourceFileId)
        {
            UpdatedUnitSourceFileId = updatedUnitSourceFileId;
        }
    }
}
