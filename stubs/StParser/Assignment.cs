// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Assignment targets (not nodes: the expressions they hold are children of the assignment).
using StParser.Expressions;

namespace StParser.Assignment;

public interface IAssignmentTarget
{
    string Identifier { get; }
}

// x := e
public class VariableAssignmentTarget : IAssignmentTarget
{
    internal VariableAssignmentTarget(string identifier) => Identifier = identifier;

    public string Identifier { get; }

    public override string ToString() => Identifier;
}

// a[i] := e
public class ArrayAssignmentTarget : IAssignmentTarget
{
    internal ArrayAssignmentTarget(string identifier, IExpression[] indexes)
    {
        Identifier = identifier;
        InvocationExpressions = indexes;
    }

    public string Identifier { get; }
    public IEnumerable<IExpression> InvocationExpressions { get; }

    public override string ToString() => $"{Identifier}[{string.Join(", ", InvocationExpressions)}]";
}

// x.3 := b
public class BitAssignmentTarget : IAssignmentTarget
{
    internal BitAssignmentTarget(string identifier, IntegerExpression bit)
    {
        Identifier = identifier;
        InvocationExpression = bit;
    }

    public string Identifier { get; }
    public IntegerExpression InvocationExpression { get; }

    public override string ToString() => $"{Identifier}.{InvocationExpression}";
}

// inst.member := e; Identifier is the member, Expressions holds exactly its VariableExpression.
public interface IFunctionBlockAccessAssignmentTarget : IAssignmentTarget
{
    string IdentifierNameBeforeDot { get; }
    IEnumerable<IExpression> Expressions { get; }
}

// inst.in := e
public class IdentifierVariableAccessByDotAssignmentTarget : IFunctionBlockAccessAssignmentTarget
{
    internal IdentifierVariableAccessByDotAssignmentTarget(string instance, VariableExpression member)
    {
        IdentifierNameBeforeDot = instance;
        Identifier = member.Name;
        Expressions = [member];
    }

    public string Identifier { get; }
    public string IdentifierNameBeforeDot { get; }
    public IEnumerable<IExpression> Expressions { get; }

    public override string ToString() => $"{IdentifierNameBeforeDot}.{Identifier}";
}

// inst.arr[i] := e
public class IdentifierArrayVariableAccessByDotAssignmentTarget : IFunctionBlockAccessAssignmentTarget
{
    internal IdentifierArrayVariableAccessByDotAssignmentTarget(string instance, VariableExpression member, IExpression[] indexes)
    {
        IdentifierNameBeforeDot = instance;
        Identifier = member.Name;
        Expressions = [member];
        InvocationExpressions = indexes;
    }

    public string Identifier { get; }
    public string IdentifierNameBeforeDot { get; }
    public IEnumerable<IExpression> Expressions { get; }
    public IEnumerable<IExpression> InvocationExpressions { get; }

    public override string ToString() => $"{IdentifierNameBeforeDot}.{Identifier}[{string.Join(", ", InvocationExpressions)}]";
}
