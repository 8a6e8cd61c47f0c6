// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Statement nodes. Nodes keep reference equality; typed sub-node properties return the very
// instances held in Children.
using StParser.Assignment;
using StParser.Expressions;
using StParser.Types;

namespace StParser.Statements;

public interface IStatement : ISyntaxNode
{
}

public abstract class BaseStatement : IStatement
{
    private readonly CodeSpan _span;
    private readonly ISyntaxNode[] _children;
    private readonly ICodeElement? _generalErrorPosition;

    private protected BaseStatement(CodeSpan span, ICodeElement? generalErrorPosition, IEnumerable<ISyntaxNode> children)
    {
        _span = span;
        _generalErrorPosition = generalErrorPosition;
        _children = children.ToArray();
    }

    public IEnumerable<ISyntaxNode> Children => _children;
    public ICodeElement GeneralErrorPosition => _generalErrorPosition ?? this;
    public int Offset => _span.Offset;
    public int Length => _span.Length;
    public int Line => _span.Line;
    public int Column => _span.Column;
}

// A statement with an executable block; Body never holds declarations or nested units.
public abstract class BodyStatement : BaseStatement
{
    private protected BodyStatement(CodeSpan span, ICodeElement? generalErrorPosition, IEnumerable<ISyntaxNode> children, IEnumerable<ISyntaxNode> body)
        : base(span, generalErrorPosition, children)
        => Body = body.ToArray();

    public IEnumerable<ISyntaxNode> Body { get; }
}

public abstract class ConditionalStatement : BodyStatement
{
    private protected ConditionalStatement(CodeSpan span, ICodeElement keyword, IExpression condition, IEnumerable<ISyntaxNode> children, IStatement[] body)
        : base(span, keyword, children, body)
        => Condition = condition;

    public IExpression Condition { get; }
}

// WHILE c DO ... END_WHILE; Children = [Condition, ...Body].
public class WhileStatement : ConditionalStatement
{
    internal WhileStatement(CodeSpan span, ICodeElement keyword, IExpression condition, IStatement[] body)
        : base(span, keyword, condition, [condition, .. body], body) { }

    public override string ToString() => $"WHILE {Condition} DO";
}

// REPEAT ... UNTIL c END_REPEAT; Children = [...Body, Condition].
public class RepeatStatement : ConditionalStatement
{
    internal RepeatStatement(CodeSpan span, ICodeElement keyword, IStatement[] body, IExpression condition)
        : base(span, keyword, condition, [.. body, condition], body) { }

    public override string ToString() => $"REPEAT ... UNTIL {Condition}";
}

// IF; Children = [Condition, ...Body (the THEN branch), ...ElseIfs, Else].
public class IfStatement : BodyStatement
{
    internal IfStatement(CodeSpan span, ICodeElement keyword, IExpression condition, IStatement[] body, ElseIfStatement[] elseIfs, ElseStatement? @else)
        : base(span, keyword, [condition, .. body, .. elseIfs, .. (@else is null ? Array.Empty<ISyntaxNode>() : [@else])], body)
    {
        Condition = condition;
        ElseIfs = elseIfs;
        Else = @else;
    }

    public IExpression Condition { get; }
    public IEnumerable<ElseIfStatement> ElseIfs { get; }
    public ElseStatement? Else { get; }

    public override string ToString() => $"IF {Condition} THEN";
}

// ELSIF; Children = [Condition, ...Body].
public class ElseIfStatement : BodyStatement
{
    internal ElseIfStatement(CodeSpan span, ICodeElement keyword, IExpression condition, IStatement[] body)
        : base(span, keyword, [condition, .. body], body)
        => Condition = condition;

    public IExpression Condition { get; }

    public override string ToString() => $"ELSIF {Condition} THEN";
}

// The ELSE branch of IF and CASE; Children = Body.
public class ElseStatement : BodyStatement
{
    internal ElseStatement(CodeSpan span, ICodeElement keyword, IStatement[] body) : base(span, keyword, body, body) { }

    public override string ToString() => "ELSE";
}

// FOR i := a TO b BY s DO ... END_FOR; Children = [CounterVariable, Limit, Iterator, ...Body].
public class ForStatement : BodyStatement
{
    internal ForStatement(CodeSpan span, ICodeElement keyword, AssignmentStatement counter, IExpression limit, IExpression? iterator, IStatement[] body)
        : base(span, keyword, [counter, limit, .. (iterator is null ? Array.Empty<ISyntaxNode>() : [iterator]), .. body], body)
    {
        CounterVariable = counter;
        Limit = limit;
        Iterator = iterator;
    }

    public AssignmentStatement CounterVariable { get; }
    public IExpression Limit { get; }
    public IExpression? Iterator { get; }

    public override string ToString() => $"FOR {CounterVariable} TO {Limit}" + (Iterator is null ? "" : $" BY {Iterator}");
}

// CASE c OF ... END_CASE; Children = [Condition, ...Cases, Else].
public class CaseOfStatement : BaseStatement
{
    internal CaseOfStatement(CodeSpan span, ICodeElement keyword, IExpression condition, CaseStatement[] cases, ElseStatement? @else)
        : base(span, keyword, [condition, .. cases, .. (@else is null ? Array.Empty<ISyntaxNode>() : [@else])])
    {
        Condition = condition;
        Cases = cases;
        Else = @else;
    }

    public IExpression Condition { get; }
    public IReadOnlyCollection<CaseStatement> Cases { get; }
    public ElseStatement? Else { get; }

    public override string ToString() => $"CASE {Condition} OF";
}

// One "labels: statements" branch; Children = [...Conditions, ...Body].
public class CaseStatement : BodyStatement
{
    internal CaseStatement(CodeSpan span, ICodeElement labels, IExpression[] conditions, IStatement[] body)
        : base(span, labels, [.. conditions, .. body], body)
        => Conditions = conditions;

    public IEnumerable<IExpression> Conditions { get; }

    public override string ToString() => string.Join(", ", Conditions) + ":";
}

public abstract class CycleFlowControlStatement : BaseStatement
{
    private protected CycleFlowControlStatement(CodeSpan span) : base(span, null, []) { }
}

public class ExitStatement : CycleFlowControlStatement
{
    internal ExitStatement(CodeSpan span) : base(span) { }

    public override string ToString() => "EXIT";
}

public class ContinueStatement : CycleFlowControlStatement
{
    internal ContinueStatement(CodeSpan span) : base(span) { }

    public override string ToString() => "CONTINUE";
}

public class ReturnStatement : BaseStatement
{
    internal ReturnStatement(CodeSpan span) : base(span, null, []) { }

    public override string ToString() => "RETURN";
}

// A lone ";".
public class EmptyStatement : BaseStatement
{
    internal EmptyStatement(CodeSpan span) : base(span, null, []) { }

    public override string ToString() => ";";
}

// Children = [...the target's expressions, Expression]; a plain variable target adds none.
public class AssignmentStatement : BaseStatement
{
    internal AssignmentStatement(CodeSpan span, ICodeElement targetSpan, IAssignmentTarget target, IExpression expression, IEnumerable<IExpression> targetNodes)
        : base(span, targetSpan, [.. targetNodes, expression])
    {
        Target = target;
        Expression = expression;
    }

    public IAssignmentTarget Target { get; }
    public IExpression Expression { get; }

    public override string ToString() => $"{Target} := {Expression}";
}

// "inst." with no member; always comes with a parse error.
public class InvalidAssignmentByDotStatement : BaseStatement
{
    internal InvalidAssignmentByDotStatement(CodeSpan span, string name) : base(span, null, []) => Name = name;

    public string Name { get; }

    public override string ToString() => Name + ".";
}

// inst(in := a, out => b). The argument assignments are its siblings, before and after it; it has no children.
public class IdentifierInvocationStatement : BaseStatement
{
    internal IdentifierInvocationStatement(CodeSpan span, ICodeElement nameSpan, string name, AssignmentStatement[] inputs, AssignmentStatement[] outputs)
        : base(span, nameSpan, [])
    {
        Name = name;
        InputArguments = inputs;
        OutputArguments = outputs;
    }

    public string Name { get; }
    public IReadOnlyCollection<AssignmentStatement> InputArguments { get; }
    public IReadOnlyCollection<AssignmentStatement> OutputArguments { get; }

    public override string ToString() => $"{Name}(...)";
}

// One documentation line: /// <tag>value</tag> ...
public class DocumentationLineStatement : BaseStatement
{
    internal DocumentationLineStatement(CodeSpan span, DocumentationStatement[] statements) : base(span, null, [])
        => DocumentationStatements = statements;

    public IEnumerable<DocumentationStatement> DocumentationStatements { get; }

    public override string ToString() => TokenType.DocLine.ToUserString(" " + string.Join(" ", DocumentationStatements));
}

// One <tag>value</tag> pair; <tag/> has a null value.
public class DocumentationStatement
{
    internal DocumentationStatement(CodeSpan span, string tag, string? value)
    {
        GeneralErrorPosition = span;
        Tag = tag;
        Value = value;
    }

    public string Tag { get; }
    public string? Value { get; }
    public ICodeElement GeneralErrorPosition { get; }

    public override string ToString() => Value is null ? $"<{Tag}/>" : $"<{Tag}>{Value}</{Tag}>";
}

// The type name as written.
public class TypeStatement : BaseStatement
{
    internal TypeStatement(CodeSpan span, string type) : base(span, null, []) => Type = type;

    public string Type { get; }

    public override string ToString() => Type;
}

// ARRAY[1..10] OF T; Type is the element type name.
public class ArrayTypeStatement : TypeStatement
{
    internal ArrayTypeStatement(CodeSpan span, string elementType, ArrayRange[] dimensions) : base(span, elementType)
        => Dimensions = dimensions;

    public IEnumerable<ArrayRange> Dimensions { get; }

    public override string ToString() => $"ARRAY[{string.Join(", ", Dimensions)}] OF {Type}";
}

// One declared name.
public class VariableInDeclarationStatement : BaseStatement
{
    internal VariableInDeclarationStatement(CodeSpan span, string name) : base(span, null, []) => Name = name;

    public string Name { get; }

    public override string ToString() => Name;
}

// a, b : T := default; Children = [...Variables, TypeStatement, DefaultValue].
public class DeclarationStatement : BaseStatement
{
    internal DeclarationStatement(CodeSpan span, ICodeElement names, VariableInDeclarationStatement[] variables,
        TypeStatement typeStatement, IExpression? defaultValue, DocumentationLineStatement[] documentation)
        : base(span, names, [.. variables, typeStatement, .. (defaultValue is null ? Array.Empty<ISyntaxNode>() : [defaultValue])])
    {
        Variables = variables;
        TypeStatement = typeStatement;
        DefaultValue = defaultValue;
        DocumentationStatements = documentation;
    }

    public TypeStatement TypeStatement { get; }
    public IExpression? DefaultValue { get; }
    public IEnumerable<VariableInDeclarationStatement> Variables { get; }
    public IReadOnlyCollection<DocumentationLineStatement> DocumentationStatements { get; }

    public override string ToString()
        => $"{string.Join(", ", Variables)} : {TypeStatement}" + (DefaultValue is null ? "" : $" := {DefaultValue}");
}

public class ArrayDeclarationStatement : DeclarationStatement
{
    internal ArrayDeclarationStatement(CodeSpan span, ICodeElement names, VariableInDeclarationStatement[] variables,
        ArrayTypeStatement typeStatement, IExpression? defaultValue, DocumentationLineStatement[] documentation)
        : base(span, names, variables, typeStatement, defaultValue, documentation)
        => Dimensions = typeStatement.Dimensions;

    public IEnumerable<ArrayRange> Dimensions { get; }
}

public enum DeclarationType
{
    Input,
    Output,
    Local,
    Constant,
}

// One VAR ... END_VAR section; Children = its declarations (and any documentation lines left at its end).
public class VariableStatement : BaseStatement
{
    internal VariableStatement(CodeSpan span, ICodeElement header, DeclarationType type, DeclarationStatement[] variables, IEnumerable<ISyntaxNode> children)
        : base(span, header, children)
    {
        Type = type;
        Variables = variables;
    }

    public DeclarationType Type { get; }
    public IReadOnlyCollection<DeclarationStatement> Variables { get; }

    // The one section there is, or a section (outside the tree) that merges all of them.
    internal static VariableStatement Merge(DeclarationType type, IReadOnlyList<VariableStatement> sections, ICodeElement position)
    {
        if (sections.Count == 1)
            return sections[0];
        var span = CodeSpan.Of(sections.Count > 0 ? sections[0] : position);
        var variables = sections.SelectMany(s => s.Variables).ToArray();
        return new VariableStatement(span, span, type, variables, variables);
    }

    public override string ToString() => Type switch
    {
        DeclarationType.Input => "VAR_INPUT",
        DeclarationType.Output => "VAR_OUTPUT",
        DeclarationType.Constant => "VAR CONSTANT",
        _ => "VAR",
    };
}

// FUNCTION name : T ... END_FUNCTION; Children = [Type, sections and statements in source order].
public class FunctionStatement : BodyStatement
{
    internal FunctionStatement(CodeSpan span, ICodeElement header, string name, ICodeElement namePosition, TypeStatement type,
        VariableStatement inputs, VariableStatement locals, DocumentationLineStatement[] documentation,
        IEnumerable<ISyntaxNode> children, IEnumerable<ISyntaxNode> body)
        : base(span, header, [type, .. children], body)
    {
        Name = name;
        NamePosition = namePosition;
        Type = type;
        InputVariables = inputs;
        LocalVariables = locals;
        DocumentationStatements = documentation;
    }

    public string Name { get; }
    public ICodeElement NamePosition { get; }
    public TypeStatement? Type { get; }
    public VariableStatement InputVariables { get; }
    public VariableStatement LocalVariables { get; }
    public IReadOnlyCollection<DocumentationLineStatement> DocumentationStatements { get; }

    public override string ToString() => $"FUNCTION {Name} : {Type}";
}

// FUNCTION_BLOCK name ... END_FUNCTION_BLOCK; Children = sections and statements in source order.
public class FunctionBlockStatement : BodyStatement
{
    internal FunctionBlockStatement(CodeSpan span, ICodeElement header, string name, ICodeElement namePosition,
        VariableStatement inputs, VariableStatement outputs, VariableStatement locals, DocumentationLineStatement[] documentation,
        IEnumerable<ISyntaxNode> children, IEnumerable<ISyntaxNode> body)
        : base(span, header, children, body)
    {
        Name = name;
        NamePosition = namePosition;
        InputVariables = inputs;
        OutputVariables = outputs;
        LocalVariables = locals;
        DocumentationStatements = documentation;
    }

    public string Name { get; }
    public ICodeElement NamePosition { get; }
    public VariableStatement InputVariables { get; }
    public VariableStatement OutputVariables { get; }
    public VariableStatement LocalVariables { get; }
    public IReadOnlyCollection<DocumentationLineStatement> DocumentationStatements { get; }

    public override string ToString() => $"FUNCTION_BLOCK {Name}";
}

// PROGRAM ... END_PROGRAM; Children = nested units, sections and program blocks in source order.
public class ProgramStatement : BaseStatement
{
    internal ProgramStatement(CodeSpan span, ICodeElement header, IEnumerable<ISyntaxNode> children) : base(span, header, children) { }

    public override string ToString() => "PROGRAM";
}

// A run of statements in a program; Children = the statements.
public class ProgramBlockStatement : BaseStatement
{
    internal ProgramBlockStatement(CodeSpan span, IReadOnlyList<ISyntaxNode> statements) : base(span, statements[0], statements) { }

    public override string ToString() => "PROGRAM block";
}
