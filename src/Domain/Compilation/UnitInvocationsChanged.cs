/*
 * Domain event naming a source file and the list of unit names it invokes; the constructor's
 * nestedUnitNames becomes InvokedUnitNames, and the list is kept by reference.
 */
using DomainTemplates;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public class UnitInvocationsChanged : DomainEvent
    {
        public string OwnerUnitSourceFileId { get; }
        public IReadOnlyList<string> InvokedUnitNames { get; }

        public UnitInvocationsChanged(string ownerUnitSourceFileId, IReadOnlyList<string> nestedUnitNames)
        {
            OwnerUnitSourceFileId = ownerUnitSourceFileId;
            InvokedUnitNames = nestedUnitNames;
        }
    }
}
