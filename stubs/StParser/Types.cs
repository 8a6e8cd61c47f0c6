// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// The ST types. Built-in types compare by kind, named (function block) types by name ignoring case,
// arrays by element type and ranges.
namespace StParser.Types;

public class StType : IEquatable<StType>
{
    private readonly int _builtIn; // 0 for a named type

    public StType(string name) : this(name, 0)
    {
    }

    private StType(string name, int builtIn)
    {
        Name = name;
        _builtIn = builtIn;
    }

    public static StType Undefined { get; } = new("Undefined", 1);
    public static StType Int { get; } = new("UDINT", 2);
    public static StType Bool { get; } = new("BOOL", 3);
    public static StType Real { get; } = new("REAL", 4);
    public static StType Time { get; } = new("TIME", 5);
    public static StType DateTimeSince2000 { get; } = new("DT", 6);
    // The type of integer literals: the base of every numeric type.
    public static StType AnyNumber { get; } = new("ANY_NUM", 7);

    public string? Name { get; }

    // The built-in type for an ST type name, Undefined if the name is not one.
    public static StType TryGetDefaultTypes(string typeName) => typeName?.ToUpperInvariant() switch
    {
        "UDINT" => Int,
        "BOOL" => Bool,
        "REAL" => Real,
        "TIME" => Time,
        "DT" or "DATE_AND_TIME" => DateTimeSince2000,
        _ => Undefined,
    };

    public static StType Create(string typeName)
    {
        var type = TryGetDefaultTypes(typeName);
        return type == Undefined && !string.IsNullOrEmpty(typeName) ? new StType(typeName) : type;
    }

    public static bool IsDefaultType(StType type)
        => type == Int || type == Bool || type == Real || type == Time || type == DateTimeSince2000;

    // Size in bytes; every built-in value takes one 4-byte cell.
    public static int SizeOf(StType type) => type switch
    {
        ArrayType array => SizeOf(array.ElementType) * array.GetLength(),
        _ when IsDefaultType(type) || type == AnyNumber => 4,
        _ => 0,
    };

    // Not symmetric: Int.AreEquivalent(AnyNumber) holds, AnyNumber.AreEquivalent(Int) does not.
    public bool AreEquivalent(StType other) => Equals(other) || (other is not null && other.IsBaseTypeOf(this));

    public bool IsBaseTypeOf(StType other)
        => this == AnyNumber && (other == Int || other == Real || other == Time || other == DateTimeSince2000);

    public virtual bool Equals(StType? other)
        => other is not null && other.GetType() == GetType() && other._builtIn == _builtIn
           && (_builtIn != 0 || string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase));

    public override bool Equals(object? obj) => Equals(obj as StType);

    public override int GetHashCode() => _builtIn != 0 ? _builtIn : StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? string.Empty);

    public static bool operator ==(StType? left, StType? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(StType? left, StType? right) => !(left == right);

    public override string ToString() => Name ?? string.Empty;
}

public class ArrayType : StType
{
    public ArrayType(StType elementType, IEnumerable<ArrayRange> ranges)
        : this(elementType ?? Undefined, (ranges ?? []).ToArray())
    {
    }

    private ArrayType(StType elementType, ArrayRange[] ranges)
        : base($"ARRAY[{string.Join(", ", ranges.AsEnumerable())}] OF {elementType}")
    {
        ElementType = elementType;
        Ranges = ranges;
    }

    public StType ElementType { get; }
    public IReadOnlyList<ArrayRange> Ranges { get; }

    public int GetLength() => Ranges.Sum(r => r.End - r.Start + 1);

    public override bool Equals(StType? other)
        => other is ArrayType array && ElementType.Equals(array.ElementType) && Ranges.SequenceEqual(array.Ranges);

    public override int GetHashCode() => HashCode.Combine(ElementType, Ranges.Count, Ranges.FirstOrDefault());
}

// Inclusive bounds of one array dimension.
public sealed class ArrayRange : IEquatable<ArrayRange>
{
    internal ArrayRange(int start, int end)
    {
        Start = start;
        End = end;
    }

    public int Start { get; }
    public int End { get; }

    public bool Equals(ArrayRange? other) => other is not null && other.Start == Start && other.End == End;

    public override bool Equals(object? obj) => Equals(obj as ArrayRange);

    public override int GetHashCode() => HashCode.Combine(Start, End);

    public override string ToString() => $"{Start}..{End}";
}
