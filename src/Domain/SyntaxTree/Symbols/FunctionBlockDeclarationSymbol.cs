/*
 * Records where a function block is declared. The constructor copies the element's offset, length,
 * line and column once and keeps the source file id beside them.
 */
using Jalmenex.STLanguage.Domain.Compilation;
using StParser;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

public class FunctionBlockDeclarationSymbol : ISymbol
{
    public FunctionBlockDeclarationSymbol(FunctionBlockTemplate functionBlock, ICodeElement element, string sourceFile)
    {
        FunctionBlock = functionBlock;
        Offset = element.Offset;
        Length = element.Length;
        Line = element.Line;
        Column = element.Column;
        ParentSourceFileId = sourceFile;
    }

    /// <summary>
    /// Description shows only the block's name, with no type, unlike the function symbols.
    /// </summary>
    public string Description => $"functionBlock: {FunctionBlock.Name}";
    public FunctionBlockTemplate FunctionBlock { get; }
    public int Offset { get; }
    public int Length { get; }
    public int Line { get; }
    public int Column { get; }
    public string ParentSourceFileId { get; }
}
