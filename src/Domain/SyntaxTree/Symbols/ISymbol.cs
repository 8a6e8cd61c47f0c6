using StParser;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

/// <summary>
/// A located symbol of a source file; ParentSourceFileId is the file it lives in.
/// </summary>
public interface ISymbol : ICodeElement
{
    string ParentSourceFileId { get; }
}
