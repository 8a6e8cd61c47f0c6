/*
 * Value type for a text selection: start, length and line. It compares by all three fields and
 * converts implicitly to and from an (int, int, int) tuple.
 */
namespace Jalmenex.STLanguage.SourceModel.Snippets;

public struct SelectionRange
{
    public int Start { get; }
    public int Length { get; }
    public int Line { get; }

    public SelectionRange(int start, int length, int line)
    {
        Start = start;
        Length = length;
        Line = line;
    }

    public override bool Equals(object? obj)
    {
        if (obj is not SelectionRange range)
        {
            return false;
        }

        return Start == range.Start && Length == range.Length && Line == range.Line;
    }

    public override int GetHashCode()
    {
        // Multiply-and-add hash mixing over the same three fields that Equals compares.
        var hashCode = 1499269324;
        hashCode = hashCode * -1521134295 + Start.GetHashCode();
        hashCode = hashCode * -1521134295 + Length.GetHashCode();
        hashCode = hashCode * -1521134295 + Line.GetHashCode();
        return hashCode;
    }

    public void Deconstruct(out int start, out int length, out int line)
    {
        start = Start;
        length = Length;
        line = Line;
    }

    public static implicit operator (int start, int length, int line)(SelectionRange value)
    {
        return (value.Start, value.Length, value.Line);
    }

    public static implicit operator SelectionRange((int start, int length, int line) value)
    {
        return new SelectionRange(value.start, value.length, value.line);
    }
}
