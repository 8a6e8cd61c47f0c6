/*
 * SelectSymbolsFromTree yields the ISymbol items taken from one syntax tree.
 */
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

public interface ISymbolAnalyzer
{
    IEnumerable<ISymbol> SelectSymbolsFromTree(AbstractSyntaxTree tree);
}
