// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// The parser: expressions and documentation lines.
using StParser.Expressions;
using StParser.Statements;
using static StParser.TokenType;

namespace StParser.Parsers;

internal sealed partial class ParseRun
{
    private delegate IExpression BinaryFactory(CodeSpan span, IExpression left, IExpression right);

    // Binary operator levels, loosest first; unary - and NOT, then **, bind tighter than all of them.
    private static readonly (TokenType Operator, BinaryFactory Create)[][] Levels =
    [
        [(Or, (s, l, r) => new OrExpression(s, l, r))],
        [(Xor, (s, l, r) => new XorExpression(s, l, r))],
        [(And, (s, l, r) => new AndExpression(s, l, r))],
        [
            (Equal, (s, l, r) => new EqualityExpression(s, l, r)),
            (NotEqual, (s, l, r) => new NotEqualityExpression(s, l, r)),
            (Greater, (s, l, r) => new GreaterThanExpression(s, l, r)),
            (Less, (s, l, r) => new LesserThanExpression(s, l, r)),
            (GreaterOrEqual, (s, l, r) => new GreaterOrEqualsThanExpression(s, l, r)),
            (LessOrEqual, (s, l, r) => new LesserOrEqualsThanExpression(s, l, r)),
        ],
        [(Plus, (s, l, r) => new AdditionExpression(s, l, r)), (Minus, (s, l, r) => new SubtractionExpression(s, l, r))],
        [
            (Star, (s, l, r) => new MultiplicationExpression(s, l, r)),
            (Slash, (s, l, r) => new DivisionExpression(s, l, r)),
            (Mod, (s, l, r) => new ModuloExpression(s, l, r)),
        ],
    ];

    private IExpression ParseExpression() => ParseLevel(0);

    // Left-associative; a node spans from its left operand to the last token of its right one.
    private IExpression ParseLevel(int level)
    {
        if (level == Levels.Length)
            return ParseUnary();
        var left = ParseLevel(level + 1);
        while (true)
        {
            var kind = Kind;
            var create = Levels[level].FirstOrDefault(o => o.Operator == kind).Create;
            if (create is null)
                return left;
            Next();
            var right = ParseLevel(level + 1);
            left = create(From(left), left, right);
        }
    }

    // -5 is a negation of the literal 5: integer literals are never negative.
    private IExpression ParseUnary()
    {
        if (Is(Minus) || Is(Not))
        {
            var op = Next();
            var operand = ParseUnary();
            var span = From(op);
            return op.Type == Minus ? new NegationExpression(span, operand) : new NotExpression(span, operand);
        }
        return ParsePower();
    }

    private IExpression ParsePower()
    {
        var left = ParsePostfix();
        while (Accept(Power))
        {
            var right = Is(Minus) || Is(Not) ? ParseUnary() : ParsePostfix();
            left = new PowerOfExpression(From(left), left, right);
        }
        return left;
    }

    // Bit access: x.3
    private IExpression ParsePostfix()
    {
        var expression = ParsePrimary();
        while (Is(Dot) && Peek(1).Type == IntegerLiteral)
        {
            Next();
            var bit = ParseInteger();
            expression = new BitAccessExpression(From(expression), expression, bit);
        }
        return expression;
    }

    private IExpression ParsePrimary()
    {
        var token = Current;
        var span = CodeSpan.Of(token);
        switch (token.Type)
        {
            case IntegerLiteral:
                Next();
                return Literals.TryParseInteger(token.Value, out var integer)
                    ? new IntegerExpression(span, token.Value, integer)
                    : Invalid(token, "Integer literal is out of range");
            case RealLiteral:
                Next();
                return Literals.TryParseReal(token.Value, out var real)
                    ? new FloatExpression(span, token.Value, real)
                    : Invalid(token, "REAL literal is out of range");
            case True:
            case False:
                Next();
                return new BooleanExpression(span, token.Value, token.Type == True);
            case TimeLiteral:
                Next();
                return Literals.TryParseTime(token.Value, out var time)
                    ? new TimeValueExpression(span, token.Value, time)
                    : Invalid(token, "Invalid TIME literal");
            case DateTimeLiteral:
                Next();
                return Literals.TryParseDateTime(token.Value, out var seconds)
                    ? new DateTimeValueExpression(span, token.Value, seconds)
                    : Invalid(token, "Invalid DT literal (expected DT#yyyy-mm-dd-hh:mm:ss, not before 2000)");
            case LeftParen:
                Next();
                var inner = ParseExpression();
                Expect(RightParen);
                return new GroupingExpression(From(token), inner);
            case Identifier:
                return ParseIdentifierExpression();
            case Unspecified:
                Unexpected(token);
                return new InvalidExpression(CodeSpan.Empty(token));
            default:
                return Missing("Expression");
        }
    }

    private InvalidExpression Invalid(Token token, string message)
    {
        Error(token, message);
        return new InvalidExpression(CodeSpan.Of(token));
    }

    private InvalidExpression Missing(string what)
    {
        Expected(what);
        return new InvalidExpression(CodeSpan.Empty(Current));
    }

    // x, a[i], f(a, b), A.B.F(x), inst.out, inst.arr[i], CONST.PI
    private IExpression ParseIdentifierExpression()
    {
        var first = Next();
        if (Is(LeftParen))
            return ParseCall(first.Value, CodeSpan.Of(first));

        if (Is(Dot) && Peek(1).Type == Identifier)
        {
            var parts = new List<Token> { first };
            while (Is(Dot) && Peek(1).Type == Identifier)
            {
                Next();
                parts.Add(Next());
            }
            var nameSpan = From(first);
            if (Is(LeftParen))
                return ParseCall(string.Join(".", parts.Select(p => p.Value)), nameSpan);
            if (parts.Count > 2)
            {
                Error(nameSpan, "Only one member can be accessed by '.'");
                return new InvalidExpression(nameSpan);
            }
            if (string.Equals(first.Value, "CONST", StringComparison.OrdinalIgnoreCase))
                return new SystemConstantExpression(nameSpan, first.Value, parts[1].Value);
            if (!Is(LeftBracket))
                return new IdentifierVariableAccessByDotExpression(nameSpan, first.Value, parts[1].Value);
            var member = new VariableExpression(CodeSpan.Of(parts[1]), parts[1].Value);
            var memberIndexes = ParseIndexList();
            return new IdentifierArrayVariableAccessByDotExpression(From(first), first.Value, member, memberIndexes);
        }

        if (Is(Dot) && Peek(1).Type != IntegerLiteral)
        {
            var dot = Next();
            Expected("Member name");
            return new InvalidAccessByDotExpression(CodeSpan.Between(first, dot), first.Value);
        }

        var variable = new VariableExpression(CodeSpan.Of(first), first.Value);
        if (!Is(LeftBracket))
            return variable;
        var indexes = ParseIndexList();
        return new ArrayIndexInvocationExpression(From(first), variable, indexes);
    }

    // The span of a call is its name.
    private FunctionInvocationExpression ParseCall(string name, CodeSpan nameSpan)
    {
        Next();
        var arguments = new List<IExpression>();
        if (!Is(RightParen))
        {
            do
                arguments.Add(ParseExpression());
            while (Accept(Comma));
        }
        Expect(RightParen);
        return new FunctionInvocationExpression(nameSpan, name, arguments.ToArray());
    }

    // [i] or [i, j]; an empty [] parses too, the analyzers report it.
    private IExpression[] ParseIndexList()
    {
        Next();
        var indexes = new List<IExpression>();
        if (!Is(RightBracket))
        {
            do
                indexes.Add(ParseExpression());
            while (Accept(Comma));
        }
        Expect(RightBracket);
        return indexes.ToArray();
    }

    // [1.0, 2.0] as the default value of an array.
    private ArrayDefaultValueExpression ParseArrayInitializer()
    {
        var open = Current;
        var elements = ParseIndexList();
        return new ArrayDefaultValueExpression(From(open), elements);
    }

    private IntegerExpression ParseInteger()
    {
        var token = Next();
        if (!Literals.TryParseInteger(token.Value, out var value))
            Error(token, "Integer literal is out of range");
        return new IntegerExpression(CodeSpan.Of(token), token.Value, value);
    }

    // /// <tag>value</tag> <tag/> ... ; a line without any '<' is plain text and documents nothing.
    private DocumentationLineStatement ParseDocLine()
    {
        var token = Next();
        var text = token.Value;
        var statements = new List<DocumentationStatement>();
        int i = TokenTypeExtensions.DocLineMarker.Length;
        if (text.IndexOf('<', i) >= 0)
        {
            while (true)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i >= text.Length)
                    break;
                int start = i;
                if (!TryParseTag(text, ref i, out var tag, out var value))
                {
                    Error(Part(token, start, text.Length - start), "Invalid documentation: expected <tag>text</tag>");
                    break;
                }
                statements.Add(new DocumentationStatement(Part(token, start, i - start), tag, value));
            }
        }
        return new DocumentationLineStatement(CodeSpan.Of(token), statements.ToArray());
    }

    private static CodeSpan Part(Token token, int index, int length)
        => new(token.Offset + index, length, token.Line, token.Column + index);

    private static bool TryParseTag(string text, ref int i, out string tag, out string? value)
    {
        tag = string.Empty;
        value = null;
        if (text[i] != '<')
            return false;
        int nameStart = ++i;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '-'))
            i++;
        tag = text[nameStart..i];
        while (i < text.Length && text[i] == ' ')
            i++;
        if (tag.Length == 0 || i >= text.Length)
            return false;
        if (string.CompareOrdinal(text, i, "/>", 0, 2) == 0)
        {
            i += 2;
            return true;
        }
        if (text[i] != '>')
            return false;
        int valueStart = ++i;
        int end = text.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase);
        if (end < 0)
            return false;
        i = end + tag.Length + 2;
        while (i < text.Length && text[i] == ' ')
            i++;
        if (i >= text.Length || text[i] != '>')
            return false;
        value = text[valueStart..end].Trim();
        i++;
        return true;
    }
}
