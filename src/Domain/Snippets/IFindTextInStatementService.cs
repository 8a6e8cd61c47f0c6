namespace Jalmenex.STLanguage.Domain.Snippets;

/// <summary>
/// Finds the partial word before the caret for code completion, or null when there is none.
/// </summary>
public interface IFindTextInStatementService
{
    string? FindBy(string textBeforeInLine);
}
