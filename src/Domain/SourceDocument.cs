/*
 * Immutable value object pairing source code with a document name; two documents are equal when
 * both name and code match.
 */
using System.Collections.Generic;
using DomainTemplates;

namespace Jalmenex.STLanguage.Domain;

public class SourceDocument : ValueObject<SourceDocument>
{
    public string Code { get; }
    public string Name { get; }

    public SourceDocument(string code, string name)
    {
        Code = code;
        Name = name;
    }

    protected override IEnumerable<object> GetEqualityAttributes()
    {
        yield return Name;
        yield return Code;
    }
}
