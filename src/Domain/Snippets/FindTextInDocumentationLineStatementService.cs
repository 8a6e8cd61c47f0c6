/*
 * Picks the word before the caret on a documentation line. Returns null when the caret follows a
 * space. Returns the trimmed text itself when it is exactly the doc-line marker, compared
 * case-insensitively. Otherwise returns the trailing run of letters and digits, or null if there
 * is none.
 */
using StParser;
using System;

namespace Jalmenex.STLanguage.Domain.Snippets
{
    public class FindTextInDocumentationLineStatementService : IFindTextInStatementService
    {
        public string FindBy(string textInLineBeforeCaretPosition)
        {
            if (textInLineBeforeCaretPosition[textInLineBeforeCaretPosition.Length - 1] == ' ')
                return null;
            var docSymbol = TokenType.DocLine.ToUserString(string.Empty);
            var textBeforeTrimmed = textInLineBeforeCaretPosition.TrimStart(' ');
            if (textBeforeTrimmed.Length == docSymbol.Length && textBeforeTrimmed.Equals(docSymbol, StringComparison.OrdinalIgnoreCase))
                return textBeforeTrimmed;
            var i = textInLineBeforeCaretPosition.Length - 1;
            while (i >= 0 && char.IsLetterOrDigit(textInLineBeforeCaretPosition[i]))
            {
                i--;
            }
            var text = textInLineBeforeCaretPosition.Substring(i + 1);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
    }
}
