/*
 * Checks that a unit's name is not already used by a unit from another source file, using the
 * repository's lookup by name.
 */
using DomainTemplates;
using System;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public class UniqueUnitNameSpecification : ISpecification<CompilationUnit>
    {
        private readonly IUnitRepository _unitsRepository;

        public UniqueUnitNameSpecification(IUnitRepository unitsRepository)
        {
            _unitsRepository = unitsRepository;
        }

        public bool IsSatisfied(CompilationUnit entity)
        {
            var unitsWithTargetName = _unitsRepository.LoadByName(entity.Name);
            // Source file ids are compared ignoring case. If no unit has the name, All over the
            // empty result is true, and a unit loaded from the same source file as the entity also
            // passes.
            return unitsWithTargetName.All(item => string.Equals(item.SourceFileId, entity.SourceFileId, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
