/*
 * Finds the identifier-like word that ends at the caret: the trailing run of letters, digits,
 * underscores and dots in the text before it, so "x := tmr.Q" gives "tmr.Q". Returns null for
 * blank text or an unusable last character.
 */
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Snippets
{
    public class DefaultFindTextInStatementService : IFindTextInStatementService
    {
        private static readonly char[] ValidChars = { '_', '.' };
        public string FindBy(string textBeforeInLine)
        {
            var i = textBeforeInLine.Length - 1;
            if (string.IsNullOrWhiteSpace(textBeforeInLine))
                return null;
            var lastChar = textBeforeInLine[i];
            // A lone "_" or "." also yields null.
            if (!char.IsLetterOrDigit(lastChar) && (ValidChars.All(c => !c.Equals(lastChar)) || textBeforeInLine.Length == 1))
                return null;
            while (i >= 0)
            {
                lastChar = textBeforeInLine[i];
                if (lastChar == ' ' || !char.IsLetterOrDigit(lastChar) && ValidChars.All(c => !c.Equals(lastChar)))
                    break;
                i--;
            }
            return textBeforeInLine.Substring(i + 1);
        }
    }
}
