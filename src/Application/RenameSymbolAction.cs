/*
 * A code action that carries the symbols to rename; the sequence is stored as given.
 */
using Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

namespace Jalmenex.STLanguage.Application;

public class RenameSymbolAction : CodeAction
{
    public RenameSymbolAction(IEnumerable<ISymbol> elementsToRename)
    {
        ElementsToRename = elementsToRename;
    }

    public IEnumerable<ISymbol> ElementsToRename { get; }
}
