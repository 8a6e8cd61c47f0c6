/*
 * Immutable documentation for a function, holding the same fields as the function block
 * documentation plus a description of the output; the constructor is internal, so other assemblies
 * get instances only through Empty.
 */
namespace Jalmenex.STLanguage.Domain.Documentation
{
    using System.Collections.Generic;
    using DomainTemplates;

    public class FunctionDocumentation : ValueObject<FunctionDocumentation>
    {
        /// <summary>
        /// Shared instance with every text field empty and a null password.
        /// </summary>
        public static FunctionDocumentation Empty { get; }
            = new FunctionDocumentation(string.Empty, string.Empty, string.Empty, string.Empty);
        
        public string Description { get; }
        public string Author { get; }
        public string GroupName { get; }
        public string OutputDescription { get; }
        public string Password { get; }

        internal FunctionDocumentation(string description, string author, string groupName, string outputDescription, string password = null)
        {
            Description = description;
            Author = author;
            GroupName = groupName;
            OutputDescription = outputDescription;
            Password = password;
        }

        /// <summary>
        /// The password takes part in equality only when it is not null.
        /// </summary>
        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return Description;
            yield return Author;
            yield return GroupName;
            yield return OutputDescription;
            if (Password != null) 
                yield return Password;
        }

        /// <summary>
        /// Shows only the group name, not the other fields.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(FunctionDocumentation)} [{nameof(GroupName)}={GroupName}]";
        }
    }
}
