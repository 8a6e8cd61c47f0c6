/*
 * Records where a function is declared, keeping the function itself and a position copied from the
 * given code element at construction.
 */
namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

using StParser;
using System;

public class FunctionDeclarationSymbol : ISymbol
{
    public FunctionDeclarationSymbol(IFunction function, ICodeElement element, string sourceFile)
    {
        Function = function;
        Offset = element.Offset;
        Length = element.Length;
        Line = element.Line;
        Column = element.Column;
        ParentSourceFileId = sourceFile;
    }

    /// <summary>
    /// Description reads the name and type from Function on each access, so it follows whatever
    /// Function reports.
    /// </summary>
    public string Description => $"function: {Function.Name}: {Function.Type}";
    public IFunction Function { get; }
    public int Offset { get; }
    public int Length { get; }
    public int Line { get; }
    public int Column { get; }
    public string ParentSourceFileId { get; }
}
