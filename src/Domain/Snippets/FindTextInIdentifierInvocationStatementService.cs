/*
 * Returns the text after the last '.', '(' or ',' with trailing spaces trimmed, or the whole line
 * when none occurs.
 */
using System;

namespace Jalmenex.STLanguage.Domain.Snippets;

public class FindTextInIdentifierInvocationStatementService : IFindTextInStatementService
{
    public string FindBy(string textBeforeInLine)
    {
        int length = textBeforeInLine.LastIndexOfAny(new []{'.', '(', ','});
        return textBeforeInLine[(length + 1)..].TrimEnd(' ');
    }
}
