/*
 * Immutable documentation for a function block, holding description, author, group name and an
 * optional password, compared by value.
 */
using System.Collections.Generic;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain.Documentation
{
    public class FunctionBlockDocumentation : ValueObject<FunctionBlockDocumentation>
    {
        public string Description { get; }
        public string Author { get; }
        public string GroupName { get; }
        public string Password { get; }

        public FunctionBlockDocumentation(string description, string author, string groupName, string password = null)
        {
            Description = description;
            Author = author;
            GroupName = groupName;
            Password = password;
        }

        /// <summary>
        /// All text fields empty and no password.
        /// </summary>
        internal static FunctionBlockDocumentation AsEmpty()
        {
            return new FunctionBlockDocumentation(string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// A null password adds nothing to the equality attributes, so it is left out of the
        /// comparison rather than compared as null.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Description;
            yield return Author;
            yield return GroupName;
            if (Password != null)
                yield return Password;
        }
    }
}
