// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Positions, nodes, errors and the parse result.
using StParser.Statements;

namespace StParser;

// Offset is a 0-based char index into the parsed text; Line and Column are 1-based.
public interface ICodeElement
{
    int Offset { get; }
    int Length { get; }
    int Line { get; }
    int Column { get; }
}

public interface ISyntaxNode : ICodeElement
{
    IEnumerable<ISyntaxNode> Children { get; }

    // The span to underline for errors about the node as a whole.
    ICodeElement GeneralErrorPosition { get; }
}

// Compared by value over all its fields (Distinct and Contains are applied to errors).
public sealed record ProgramError : ICodeElement
{
    public ProgramError(int offset, int line, int column, int length, string message, string sourceFileId)
    {
        Offset = offset;
        Line = line;
        Column = column;
        Length = length;
        Message = message;
        SourceFileId = sourceFileId;
    }

    public ProgramError(ICodeElement element, string message, string sourceFileId)
        : this(element.Offset, element.Line, element.Column, element.Length, message, sourceFileId)
    {
    }

    public int Offset { get; }
    public int Line { get; }
    public int Column { get; }
    public int Length { get; }
    public string Message { get; }
    public string SourceFileId { get; }
}

public class ParseSyntaxTree
{
    internal ParseSyntaxTree(IReadOnlyList<ProgramError> errors, IReadOnlyList<IStatement> rootStatements)
    {
        Errors = errors;
        RootStatements = rootStatements;
    }

    public IEnumerable<ProgramError> Errors { get; }
    public IEnumerable<IStatement> RootStatements { get; }
}

internal sealed class CodeSpan : ICodeElement
{
    public CodeSpan(int offset, int length, int line, int column)
    {
        Offset = offset;
        Length = Math.Max(0, length);
        Line = line;
        Column = column;
    }

    public int Offset { get; }
    public int Length { get; }
    public int Line { get; }
    public int Column { get; }

    public static CodeSpan Of(ICodeElement e) => new(e.Offset, e.Length, e.Line, e.Column);

    // From the start of the first element to the end of the last one.
    public static CodeSpan Between(ICodeElement first, ICodeElement last)
        => new(first.Offset, last.Offset + last.Length - first.Offset, first.Line, first.Column);

    public static CodeSpan Empty(ICodeElement at) => new(at.Offset, 0, at.Line, at.Column);
}
