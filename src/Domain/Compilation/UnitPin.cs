/*
 * Value object describing a pin of a unit, with type, name and description, all three used for
 * equality.
 */
using DomainTemplates;
using StParser.Types;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class UnitPin : ValueObject<UnitPin>
    {
        public StType Type { get; }
        public string Name { get; }
        public string Description { get; }

        public UnitPin(StType type, string name, string? description = null)
        {
            Type = type;
            Name = name;
            // A missing description becomes an empty string, so pins built with null and with an
            // empty string compare equal.
            Description = description ?? string.Empty;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Type;
            yield return Name;
            yield return Description;
        }
    }
}
