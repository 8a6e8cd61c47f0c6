/*
 * Name of a simulated variable qualified by its parent, compared case-insensitively, so Counter in
 * Main equals COUNTER in main. Both parts must be non-null when compared, and ToString keeps the
 * original casing as Parent.Name.
 */
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Simulation
{
    using DomainTemplates;

    public sealed class VariableName : ValueObject<VariableName>
    {
        public string Name { get; set; }
        public string ParentName { get; set; }

        public VariableName(string name, string parentName)
        {
            Name = name;
            ParentName = parentName;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Name.ToLowerInvariant();
            yield return ParentName.ToLowerInvariant();
        }

        public override string ToString()
        {
            return this.ParentName + "." + this.Name;
        }
    }
}
