/*
 * Describes a code action that points at a spot in a source file, holding its line, column, offset
 * and length and the file name. The numbers are given directly or copied from a parsed code
 * element.
 */
using Jalmenex.STLanguage.Application;
using StParser;

namespace Jalmenex.STLanguage.SourceModel.CodeActions;

public abstract class GotoCodeAction : CodeAction
{
    protected GotoCodeAction(int offset, int length, int line, int column, string sourceFile)
    {
        Line = line;
        Column = column;
        Offset = offset;
        Length = length;
        SourceFile = sourceFile;
    }

    /// <summary>
    /// Copies the element's position as it is; only the file name comes from the caller.
    /// </summary>
    protected GotoCodeAction(ICodeElement element, string sourceFile)
    {
        Line = element.Line;
        Column = element.Column;
        Offset = element.Offset;
        Length = element.Length;
        SourceFile = sourceFile;
    }

    public int Line { get; }
    public int Column { get; }
    public int Offset { get; }
    public int Length { get; }
    public string SourceFile { get; }
}
