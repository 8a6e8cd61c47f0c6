/*
 * Immutable value object for a user's source file, carrying a file id and compared by file id,
 * name and code.
 */
using System;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain;

public class UserSourceDocument : DomainTemplates.ValueObject<UserSourceDocument>
{
    public string Code { get; }
    public string FileId { get; }
    public string Name { get; }

    public UserSourceDocument(string sourceCode, string fileId, string name)
    {
        Code = sourceCode;
        FileId = fileId;
        Name = name;
    }

    /// <summary>
    /// Returns this same instance when the code is unchanged under ordinal comparison, otherwise a
    /// copy that keeps the id and name.
    /// </summary>
    public UserSourceDocument SetNewCode(string code)
    {
        return string.Equals(code, Code, StringComparison.Ordinal) ? this : new UserSourceDocument(code, FileId, Name);
    }

    /// <summary>
    /// The name comparison uses invariant culture rather than ordinal rules, and a changed name
    /// yields a copy with the same id and code.
    /// </summary>
    public UserSourceDocument UpdateName(string name)
    {
        return string.Equals(name, Name, StringComparison.InvariantCulture)
            ? this
            : new UserSourceDocument(Code, FileId, name);
    }

    protected override IEnumerable<object> GetEqualityAttributes()
    {
        yield return FileId;
        yield return Name;
        yield return Code;
    }
}
