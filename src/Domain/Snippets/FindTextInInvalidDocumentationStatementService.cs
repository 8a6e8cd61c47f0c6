/*
 * Finds the partial word or closing-tag start that ends the line, for completion inside
 * documentation text, and returns null when the line ends in something other than a letter, digit
 * or '<'.
 */
namespace Jalmenex.STLanguage.Domain.Snippets;

public class FindTextInInvalidDocumentationStatementService : IFindTextInStatementService
{
    public string? FindBy(string textBeforeInLine)
    {
        int currentPosition = textBeforeInLine.Length - 1;
        char lastChar = textBeforeInLine[currentPosition];

        // A trailing "</" is returned as is, so "a </" gives "</".
        if (textBeforeInLine.Length > 2 && textBeforeInLine[currentPosition] == '/' && textBeforeInLine[currentPosition-1] == '<')
        {
            return textBeforeInLine[(currentPosition - 1)..];
        }

       
        if (lastChar != ' ' && (char.IsLetterOrDigit(lastChar) || lastChar == '<'))
        {
            // Walks back over letters and digits, so "see summ" gives "summ".
            while (currentPosition > 0 && char.IsLetterOrDigit(textBeforeInLine[currentPosition - 1]) &&
                   textBeforeInLine[currentPosition - 1] != ' ')
            {
                currentPosition--;
            }

            return textBeforeInLine[currentPosition..];
        }

        return null;
    }
}
