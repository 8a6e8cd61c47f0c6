// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Expression nodes. Nodes keep reference equality; typed sub-node properties return the very
// instances held in Children.
using StParser.Types;

namespace StParser.Expressions;

public interface IExpression : ISyntaxNode
{
    StType Type { get; set; }

    // The same elements as ISyntaxNode.Children.
    new IEnumerable<IExpression> Children { get; }
}

public abstract class ExpressionNode : IExpression
{
    private readonly CodeSpan _span;
    private readonly IExpression[] _children;
    private StType _type = StType.Undefined;

    private protected ExpressionNode(CodeSpan span, params IExpression[] children)
    {
        _span = span;
        _children = children;
    }

    public StType Type
    {
        get => _type;
        set => _type = value ?? StType.Undefined;
    }

    public IEnumerable<IExpression> Children => _children;
    IEnumerable<ISyntaxNode> ISyntaxNode.Children => _children;
    public ICodeElement GeneralErrorPosition => this;
    public int Offset => _span.Offset;
    public int Length => _span.Length;
    public int Line => _span.Line;
    public int Column => _span.Column;
}

public abstract class LiteralExpression<T> : ExpressionNode
{
    private readonly string _text;

    private protected LiteralExpression(CodeSpan span, string text, T value) : base(span)
    {
        _text = text;
        Value = value;
    }

    public T Value { get; }

    public override string ToString() => _text;
}

public class IntegerExpression : LiteralExpression<uint>
{
    internal IntegerExpression(CodeSpan span, string text, uint value) : base(span, text, value) { }
}

public class FloatExpression : LiteralExpression<float>
{
    internal FloatExpression(CodeSpan span, string text, float value) : base(span, text, value) { }
}

public class BooleanExpression : LiteralExpression<bool>
{
    internal BooleanExpression(CodeSpan span, string text, bool value) : base(span, text, value) { }
}

// TIME literal; the value is in milliseconds.
public class TimeValueExpression : ExpressionNode
{
    private readonly string _text;

    internal TimeValueExpression(CodeSpan span, string text, uint value) : base(span) => (_text, Value) = (text, value);

    public uint Value { get; }

    public override string ToString() => _text;
}

// DT literal; the value is in seconds since 2000-01-01 (see UnixDateTimeSince2000Converter).
public class DateTimeValueExpression : ExpressionNode
{
    private readonly string _text;

    internal DateTimeValueExpression(CodeSpan span, string text, uint value) : base(span) => (_text, Value) = (text, value);

    public uint Value { get; }

    public override string ToString() => _text;
}

// Children = [Left, Right].
public abstract class BinaryExpression : ExpressionNode
{
    private protected static readonly StType[] Numbers = [StType.Int, StType.Real, StType.Time, StType.AnyNumber];
    private protected static readonly StType[] Ordered = [.. Numbers, StType.DateTimeSince2000];

    private protected BinaryExpression(CodeSpan span, IExpression left, IExpression right, string operation, IEnumerable<StType> supportedTypes)
        : base(span, left, right)
    {
        Left = left;
        Right = right;
        Operation = operation;
        SupportedTypes = supportedTypes;
    }

    public IExpression Left { get; }
    public IExpression Right { get; }
    public IEnumerable<StType> SupportedTypes { get; }
    public string Operation { get; }

    public override string ToString() => $"{Left} {Operation} {Right}";
}

public class AdditionExpression : BinaryExpression
{
    internal AdditionExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "+", Numbers) { }
}

public class SubtractionExpression : BinaryExpression
{
    internal SubtractionExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "-", Numbers) { }
}

public class MultiplicationExpression : BinaryExpression
{
    internal MultiplicationExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "*", Numbers) { }
}

public class DivisionExpression : BinaryExpression
{
    internal DivisionExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "/", Numbers) { }
}

public class ModuloExpression : BinaryExpression
{
    internal ModuloExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "MOD", [StType.Int]) { }
}

public class PowerOfExpression : BinaryExpression
{
    internal PowerOfExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "**", [StType.Real]) { }
}

public class AndExpression : BinaryExpression
{
    internal AndExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "AND", [StType.Bool]) { }
}

public class OrExpression : BinaryExpression
{
    internal OrExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "OR", [StType.Bool]) { }
}

public class XorExpression : BinaryExpression
{
    internal XorExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "XOR", [StType.Bool]) { }
}

// The result is BOOL; SupportedTypes lists the operand types.
public abstract class ComparsionBinaryExpression : BinaryExpression
{
    private protected ComparsionBinaryExpression(CodeSpan span, IExpression left, IExpression right, string operation, IEnumerable<StType> supportedTypes)
        : base(span, left, right, operation, supportedTypes)
    {
    }
}

public class EqualityExpression : ComparsionBinaryExpression
{
    internal EqualityExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "=", [.. Ordered, StType.Bool]) { }
}

public class NotEqualityExpression : ComparsionBinaryExpression
{
    internal NotEqualityExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "<>", [.. Ordered, StType.Bool]) { }
}

public class GreaterThanExpression : ComparsionBinaryExpression
{
    internal GreaterThanExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, ">", Ordered) { }
}

public class LesserThanExpression : ComparsionBinaryExpression
{
    internal LesserThanExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "<", Ordered) { }
}

public class GreaterOrEqualsThanExpression : ComparsionBinaryExpression
{
    internal GreaterOrEqualsThanExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, ">=", Ordered) { }
}

public class LesserOrEqualsThanExpression : ComparsionBinaryExpression
{
    internal LesserOrEqualsThanExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right, "<=", Ordered) { }
}

// NOT x; Children = [x].
public class NotExpression : ExpressionNode
{
    internal NotExpression(CodeSpan span, IExpression operand) : base(span, operand) { }

    public override string ToString() => $"NOT {Children.Single()}";
}

// Unary minus; Children = [Expression].
public class NegationExpression : ExpressionNode
{
    internal NegationExpression(CodeSpan span, IExpression expression) : base(span, expression) => Expression = expression;

    public IExpression Expression { get; }

    public override string ToString() => $"-{Expression}";
}

// Parentheses; Children = [InnerExpression].
public class GroupingExpression : ExpressionNode
{
    internal GroupingExpression(CodeSpan span, IExpression inner) : base(span, inner) => InnerExpression = inner;

    public IExpression InnerExpression { get; }

    public override string ToString() => $"({InnerExpression})";
}

public class VariableExpression : ExpressionNode
{
    internal VariableExpression(CodeSpan span, string name) : base(span) => Name = name;

    public string Name { get; }

    public override string ToString() => Name;
}

// f(a, b); the span is the function name, Children = the arguments in order.
public class FunctionInvocationExpression : ExpressionNode
{
    internal FunctionInvocationExpression(CodeSpan nameSpan, string name, IExpression[] arguments)
        : base(nameSpan, arguments) => Name = name;

    public string Name { get; }

    public override string ToString() => $"{Name}({string.Join(", ", Children)})";
}

// CONST.PI
public class SystemConstantExpression : ExpressionNode
{
    internal SystemConstantExpression(CodeSpan span, string nameSpace, string name) : base(span)
    {
        NameSpace = nameSpace;
        ConstantFullName = nameSpace + "." + name;
    }

    public string ConstantFullName { get; }
    public string NameSpace { get; }

    public override string ToString() => ConstantFullName;
}

// a..b in a CASE label; Children = [Left, Right].
public class RangeExpression : ExpressionNode
{
    internal RangeExpression(CodeSpan span, IExpression left, IExpression right) : base(span, left, right)
    {
        Left = left;
        Right = right;
    }

    public IExpression Left { get; }
    public IExpression Right { get; }

    public override string ToString() => $"{Left}..{Right}";
}

// x.3; Children = [Child, Bit].
public class BitAccessExpression : ExpressionNode
{
    internal BitAccessExpression(CodeSpan span, IExpression child, IntegerExpression bit) : base(span, child, bit)
    {
        Child = child;
        Bit = bit;
    }

    public IExpression Child { get; }
    public IntegerExpression Bit { get; }

    public override string ToString() => $"{Child}.{Bit}";
}

public interface IArrayIndexInvocationExpression : IExpression
{
    string VariableName { get; }
    IEnumerable<IExpression> InvocationExpressions { get; }
}

// a[i]; Children = [Variable, ...InvocationExpressions].
public class ArrayIndexInvocationExpression : ExpressionNode, IArrayIndexInvocationExpression
{
    internal ArrayIndexInvocationExpression(CodeSpan span, VariableExpression variable, IExpression[] indexes)
        : base(span, [variable, .. indexes])
    {
        Variable = variable;
        InvocationExpressions = indexes;
    }

    public string VariableName => Variable.Name;
    public VariableExpression Variable { get; }
    public IEnumerable<IExpression> InvocationExpressions { get; }

    public override string ToString() => $"{VariableName}[{string.Join(", ", InvocationExpressions)}]";
}

public interface IVariableAccessByDotExpression : IExpression
{
    string IdentifierNameBeforeDot { get; }
    string VariableName { get; }
}

// inst.out: a function block member; no children. The span ends right after the member name.
public class IdentifierVariableAccessByDotExpression : ExpressionNode, IVariableAccessByDotExpression
{
    internal IdentifierVariableAccessByDotExpression(CodeSpan span, string instance, string member) : base(span)
    {
        IdentifierNameBeforeDot = instance;
        VariableName = member;
    }

    public string IdentifierNameBeforeDot { get; }
    public string VariableName { get; }

    public override string ToString() => $"{IdentifierNameBeforeDot}.{VariableName}";
}

// inst.arr[i]; Children = [Variable (the member), ...InvocationExpressions].
public class IdentifierArrayVariableAccessByDotExpression : ExpressionNode
{
    internal IdentifierArrayVariableAccessByDotExpression(CodeSpan span, string instance, VariableExpression member, IExpression[] indexes)
        : base(span, [member, .. indexes])
    {
        IdentifierNameBeforeDot = instance;
        Variable = member;
        InvocationExpressions = indexes;
    }

    public string IdentifierNameBeforeDot { get; }
    public string VariableName => Variable.Name;
    public VariableExpression Variable { get; }
    public IEnumerable<IExpression> InvocationExpressions { get; }

    public override string ToString() => $"{IdentifierNameBeforeDot}.{VariableName}[{string.Join(", ", InvocationExpressions)}]";
}

// "inst." with no member after the dot; always comes with a parse error.
public class InvalidAccessByDotExpression : ExpressionNode
{
    internal InvalidAccessByDotExpression(CodeSpan span, string name) : base(span) => Name = name;

    public string Name { get; }

    public override string ToString() => Name + ".";
}

// An expression that failed to parse; always comes with a parse error.
public class InvalidExpression : ExpressionNode
{
    internal InvalidExpression(CodeSpan span) : base(span) { }

    public override string ToString() => "?";
}

// [a, b, c] as the default value of an array; Children = DefaultExpressions.
public class ArrayDefaultValueExpression : ExpressionNode
{
    internal ArrayDefaultValueExpression(CodeSpan span, IExpression[] elements) : base(span, elements) => DefaultExpressions = elements;

    public IEnumerable<IExpression> DefaultExpressions { get; }

    public override string ToString() => $"[{string.Join(", ", DefaultExpressions)}]";
}
