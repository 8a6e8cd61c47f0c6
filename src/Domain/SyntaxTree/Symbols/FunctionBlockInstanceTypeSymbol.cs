/*
 * Marks a place in a source file where a function block type is named, keeping the type name as a
 * plain string plus a position copied from the code element.
 */
namespace Jalmenex.STLanguage.Domain.SyntaxTree.Symbols;

using StParser;
using System;

internal class FunctionBlockInstanceTypeSymbol : ISymbol
{
    public string Type { get; }
    public int Offset { get; }
    public int Length { get; }
    public int Line { get; }
    public int Column { get; }

    /// <summary>
    /// Description is the bare type name, with no prefix.
    /// </summary>
    public string Description
    {
        get { return Type; }
    }

    public string ParentSourceFileId { get; }

    public FunctionBlockInstanceTypeSymbol(string type, ICodeElement element, string parentSourceFileId)
    {
        Type = type;
        ParentSourceFileId = parentSourceFileId;
        Offset = element.Offset;
        Length = element.Length;
        Line = element.Line;
        Column = element.Column;
    }
}
