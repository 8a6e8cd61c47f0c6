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
        int separatorIndex = textBeforeInLine.LastIndexOfAny(new []{'.', '(', ','});
        return textBeforeInLine[(separatorIndex + 1)..].TrimEnd(' ');
    }
}
