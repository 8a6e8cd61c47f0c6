/*
 * Value object pairing a variable name with a stack position, compared by both.
 */
using DomainTemplates;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Compilation
{
    public sealed class StackLocatedVariable : ValueObject<StackLocatedVariable>
    {
        public string Name { get; }
        public int StackPosition { get; }

        public StackLocatedVariable(string name, int stackPosition)
        {
            Name = name;
            StackPosition = stackPosition;
        }

        /// <summary>
        /// Position is compared before name, and both must match: the same name at positions 2 and
        /// 3 gives two distinct values.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return StackPosition;
            yield return Name;
        }

        public override string ToString()
        {
            return $"{nameof(StackLocatedVariable)} [{nameof(Name)}={Name}, {nameof(StackPosition)}={StackPosition}]";
        }
    }
}
