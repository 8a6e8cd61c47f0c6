// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// The parser: program units, sections, declarations and statements (expressions in ParserExpressions.cs).
using StParser.Assignment;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using static StParser.TokenType;

namespace StParser.Parsers;

public class Parser
{
    // Takes the lexer's tokens, with or without comments and the end-of-file token. Never throws
    // on bad input: syntax errors go to ParseSyntaxTree.Errors.
    public ParseSyntaxTree Parse(IReadOnlyList<Token> tokens, string sourceText)
        => new ParseRun(tokens, sourceText, CancellationToken.None).Run();

    public Task<ParseSyntaxTree> ParseAsync(IReadOnlyList<Token> tokens, string sourceText, CancellationToken cancellationToken)
        => Task.Run(() => new ParseRun(tokens, sourceText, cancellationToken).Run(), cancellationToken);
}

// One parse: a recursive descent over the token list, with error recovery at statement level.
internal sealed partial class ParseRun
{
    private readonly List<Token> _tokens;
    private readonly CancellationToken _cancellation;
    private readonly List<ProgramError> _errors = [];
    private readonly HashSet<int> _errorOffsets = [];
    private int _position;
    private Token _previous;

    public ParseRun(IReadOnlyList<Token>? tokens, string? text, CancellationToken cancellation)
    {
        _tokens = (tokens ?? []).Where(t => t is not null && t.Type is not (COMMENTARY or EndOfFile or None)).ToList();
        _tokens.Add(EndToken(text, _tokens));
        _previous = new Token(_tokens[0].Offset, _tokens[0].Line, _tokens[0].Column, string.Empty, None);
        _cancellation = cancellation;
    }

    public ParseSyntaxTree Run()
    {
        var roots = new List<IStatement>();
        try
        {
            ParseFile(roots);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A safety net only: callers rely on the parser never throwing.
            Error(Current, "Internal parser error: " + e.Message);
        }
        return new ParseSyntaxTree(_errors.OrderBy(e => e.Offset).ToArray(), roots.ToArray());
    }

    private static Token EndToken(string? text, List<Token> tokens)
    {
        if (text is null)
        {
            var last = tokens.LastOrDefault();
            return last is null
                ? new Token(0, 1, 1, string.Empty, EndOfFile)
                : new Token(last.Offset + last.Length, last.Line, last.Column + last.Length, string.Empty, EndOfFile);
        }
        int line = 1, column = 1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')))
            {
                line++;
                column = 1;
            }
            else if (text[i] != '\r')
            {
                column++;
            }
        }
        return new Token(text.Length, line, column, string.Empty, EndOfFile);
    }

    // ---- tokens and errors

    private Token Current => _tokens[_position];
    private TokenType Kind => Current.Type;
    private Token Peek(int k) => _tokens[Math.Min(_position + k, _tokens.Count - 1)];
    private bool Is(TokenType type) => Kind == type;

    private Token Next()
    {
        var token = Current;
        if (token.Type != EndOfFile)
        {
            _position++;
            _previous = token;
        }
        return token;
    }

    private bool Accept(TokenType type)
    {
        if (!Is(type))
            return false;
        Next();
        return true;
    }

    private bool Expect(TokenType type)
    {
        if (Accept(type))
            return true;
        Expected($"'{type.ToUserString()}'");
        return false;
    }

    // From the start element to the last consumed token.
    private CodeSpan From(ICodeElement start) => CodeSpan.Between(start, _previous);

    private CodeSpan AfterPrevious() => _position == 0 || _previous.Value.Contains('\n')
        ? CodeSpan.Empty(Current)
        : new CodeSpan(_previous.Offset + _previous.Length, 0, _previous.Line, _previous.Column + _previous.Length);

    // One error per position, so that a slip does not cascade into several messages at one place.
    private void Error(ICodeElement at, string message)
    {
        if (_errorOffsets.Add(at.Offset))
            _errors.Add(new ProgramError(at, message, string.Empty));
    }

    // A missing token is reported at the token found instead, or after the previous token when
    // that one ends the line.
    private void Expected(string what)
    {
        var current = Current;
        if (current.Type != EndOfFile && (_position == 0 || current.Line == _previous.Line))
            Error(current, $"{what} expected, found {Describe(current)}");
        else
            Error(AfterPrevious(), $"{what} expected");
    }

    private void Unexpected(Token token) => Error(token, token switch
    {
        { Type: EndOfFile } => "Unexpected end of file",
        { Type: Unspecified, Value: var v } when v.StartsWith("(*", StringComparison.Ordinal) => "Comment is not closed",
        { Type: Unspecified, Value: [('\'' or '"'), ..] } => "String literals are not supported",
        { Type: Unspecified, Value: var v } when v.Contains('#') => $"Unsupported literal '{v}'",
        _ => $"Unexpected {Describe(token)}",
    });

    private static string Describe(Token token) => token.Type == EndOfFile ? "end of file" : $"'{token.Value}'";

    // Tokens that close a block or cannot appear inside one: a statement list stops there.
    private static bool EndsBlock(TokenType kind) => kind is EndIf or Elsif or Else or EndCase or EndFor or EndWhile
        or Until or EndRepeat or EndVar or EndOfFile or Function or EndFunction or FunctionBlock or EndFunctionBlock
        or Program or EndProgram or Var or VarInput or VarOutput;

    private static bool IsStatementKeyword(TokenType kind) => kind is If or Case or For or While or Repeat or Exit or Continue or Return;
    private bool IsUnitStart => Kind is Function or FunctionBlock or Program;
    private bool IsUnitEnd => Kind is EndFunction or EndFunctionBlock or EndProgram;
    private bool IsSectionStart => Kind is Var or VarInput or VarOutput;

    // Skips the rest of a broken statement: past its ';', or up to a token that starts or ends a block.
    private void SkipStatement()
    {
        while (!EndsBlock(Kind) && !IsStatementKeyword(Kind) && !Is(DocLine))
        {
            if (Next().Type == Semicolon)
                return;
        }
    }

    // ---- file and program units

    private void ParseFile(List<IStatement> roots)
    {
        while (!Is(EndOfFile))
        {
            // Documentation lines in front of a unit belong to it.
            var documentation = ParseDocLines();
            if (IsUnitStart)
            {
                roots.Add(ParseUnit(documentation));
                continue;
            }
            roots.AddRange(documentation);
            if (IsSectionStart)
                roots.Add(ParseSection());
            else if (EndsBlock(Kind) && !Is(EndOfFile))
                UnexpectedCloser();
            else if (!Is(EndOfFile))
                roots.AddRange(ParseStatement());
        }
    }

    private void UnexpectedCloser()
    {
        Unexpected(Next());
        Accept(Semicolon);
    }

    private List<DocumentationLineStatement> ParseDocLines()
    {
        var lines = new List<DocumentationLineStatement>();
        while (Is(DocLine))
            lines.Add(ParseDocLine());
        return lines;
    }

    private BaseStatement ParseUnit(List<DocumentationLineStatement> documentation) => Kind switch
    {
        Function => ParseFunction(documentation),
        FunctionBlock => ParseFunctionBlock(documentation),
        _ => ParseProgram(documentation),
    };

    private FunctionStatement ParseFunction(List<DocumentationLineStatement> documentation)
    {
        var keyword = Next();
        var (name, namePosition) = ParseName("Function name");
        var header = CodeSpan.Between(keyword, _previous);
        var type = Expect(Colon) || Is(Identifier) || Is(TokenType.Array) ? ParseType() : new TypeStatement(AfterPrevious(), string.Empty);
        var content = ParseUnitContent(EndFunction);
        foreach (var outputs in content.Sections.Where(s => s.Type == DeclarationType.Output))
            Error(outputs.GeneralErrorPosition, "VAR_OUTPUT is not allowed in a FUNCTION");
        return new FunctionStatement(CodeSpan.Between(keyword, content.Last), header, name, namePosition, type,
            content.Merge(namePosition, DeclarationType.Input), content.Merge(namePosition, DeclarationType.Local, DeclarationType.Constant),
            documentation.ToArray(), content.Children, content.Body);
    }

    private FunctionBlockStatement ParseFunctionBlock(List<DocumentationLineStatement> documentation)
    {
        var keyword = Next();
        var (name, namePosition) = ParseName("Function block name");
        var header = CodeSpan.Between(keyword, _previous);
        var content = ParseUnitContent(EndFunctionBlock);
        return new FunctionBlockStatement(CodeSpan.Between(keyword, content.Last), header, name, namePosition,
            content.Merge(namePosition, DeclarationType.Input), content.Merge(namePosition, DeclarationType.Output),
            content.Merge(namePosition, DeclarationType.Local, DeclarationType.Constant),
            documentation.ToArray(), content.Children, content.Body);
    }

    private sealed record UnitContent(List<ISyntaxNode> Children, List<ISyntaxNode> Body, List<VariableStatement> Sections, Token Last)
    {
        public VariableStatement Merge(ICodeElement position, params DeclarationType[] types)
            => VariableStatement.Merge(types[0], Sections.Where(s => types.Contains(s.Type)).ToArray(), position);
    }

    // The inside of a FUNCTION or FUNCTION_BLOCK up to its closing keyword.
    private UnitContent ParseUnitContent(TokenType end)
    {
        var children = new List<ISyntaxNode>();
        var body = new List<ISyntaxNode>();
        var sections = new List<VariableStatement>();
        while (true)
        {
            _cancellation.ThrowIfCancellationRequested();
            var documentation = ParseDocLines();
            if (IsUnitStart)
            {
                // Nested units are kept for the analyzers to report, but never in the body.
                children.Add(ParseUnit(documentation));
                continue;
            }
            children.AddRange(documentation);
            body.AddRange(documentation);
            if (Is(end))
            {
                var last = Next();
                Accept(Semicolon);
                return new UnitContent(children, body, sections, last);
            }
            if (Is(EndOfFile) || IsUnitEnd)
            {
                Expected($"'{end.ToUserString()}'");
                return new UnitContent(children, body, sections, _previous);
            }
            if (IsSectionStart)
            {
                var section = ParseSection();
                sections.Add(section);
                children.Add(section);
            }
            else if (EndsBlock(Kind))
            {
                UnexpectedCloser();
            }
            else
            {
                var statements = ParseStatement();
                children.AddRange(statements);
                body.AddRange(statements);
            }
        }
    }

    // PROGRAM [name] ... END_PROGRAM. Each run of statements forms a ProgramBlockStatement.
    private ProgramStatement ParseProgram(List<DocumentationLineStatement> documentation)
    {
        var keyword = Next();
        if (Is(Identifier))
            ParseName("Program name");
        var header = CodeSpan.Between(keyword, _previous);
        var children = new List<ISyntaxNode>(documentation);
        var block = new List<ISyntaxNode>();

        void CloseBlock()
        {
            if (block.Count == 0)
                return;
            children.Add(new ProgramBlockStatement(BlockSpan(block[0], block), block));
            block.Clear();
        }

        while (true)
        {
            _cancellation.ThrowIfCancellationRequested();
            var lines = ParseDocLines();
            if (IsUnitStart)
            {
                CloseBlock();
                children.Add(ParseUnit(lines));
                continue;
            }
            (block.Count > 0 ? block : children).AddRange(lines);
            if (Is(EndProgram))
            {
                Next();
                break;
            }
            if (Is(EndOfFile) || IsUnitEnd)
            {
                Expected($"'{EndProgram.ToUserString()}'");
                break;
            }
            if (IsSectionStart)
            {
                CloseBlock();
                children.Add(ParseSection());
            }
            else if (EndsBlock(Kind))
            {
                UnexpectedCloser();
            }
            else
            {
                block.AddRange(ParseStatement());
            }
        }
        CloseBlock();
        var span = From(keyword);
        Accept(Semicolon);
        return new ProgramStatement(span, header, children);
    }

    // A name, possibly dotted (namespaced): A.B.F
    private (string Name, CodeSpan Span) ParseName(string what)
    {
        if (!Is(Identifier))
        {
            Expected(what);
            return (string.Empty, AfterPrevious());
        }
        var first = Next();
        var name = first.Value;
        while (Is(Dot) && Peek(1).Type == Identifier)
        {
            Next();
            name += "." + Next().Value;
        }
        return (name, From(first));
    }

    // ---- sections and declarations

    private VariableStatement ParseSection()
    {
        var keyword = Next();
        var type = keyword.Type switch
        {
            VarInput => DeclarationType.Input,
            VarOutput => DeclarationType.Output,
            _ => DeclarationType.Local,
        };
        if (Is(Constant))
        {
            var constant = Next();
            if (type == DeclarationType.Local)
                type = DeclarationType.Constant;
            else
                Error(constant, "CONSTANT is allowed only after VAR");
        }
        var header = From(keyword);
        var declarations = new List<DeclarationStatement>();
        var children = new List<ISyntaxNode>();
        Token? last = null;
        while (true)
        {
            _cancellation.ThrowIfCancellationRequested();
            // Documentation lines in front of a declaration belong to it.
            var documentation = ParseDocLines();
            if (Is(Identifier))
            {
                var declaration = ParseDeclaration(documentation);
                declarations.Add(declaration);
                children.Add(declaration);
                continue;
            }
            children.AddRange(documentation);
            if (Is(EndVar))
            {
                last = Next();
                Accept(Semicolon);
                break;
            }
            if (Accept(Semicolon))
                continue;
            if (EndsBlock(Kind) || IsStatementKeyword(Kind))
            {
                Expected($"'{EndVar.ToUserString()}'");
                break;
            }
            Unexpected(Next());
            SkipStatement();
        }
        return new VariableStatement(CodeSpan.Between(keyword, last ?? _previous), header, type, declarations.ToArray(), children);
    }

    // a, b : T [:= default];
    private DeclarationStatement ParseDeclaration(List<DocumentationLineStatement> documentation)
    {
        var names = new List<VariableInDeclarationStatement>();
        do
        {
            if (!Is(Identifier))
            {
                Expected("Variable name");
                break;
            }
            var name = Next();
            names.Add(new VariableInDeclarationStatement(CodeSpan.Of(name), name.Value));
        }
        while (Accept(Comma));

        var namesSpan = CodeSpan.Between(names[0], names[^1]);
        var type = Expect(Colon) || Is(Identifier) || Is(TokenType.Array) ? ParseType() : new TypeStatement(AfterPrevious(), string.Empty);
        IExpression? defaultValue = null;
        if (Accept(Assign))
            defaultValue = Is(LeftBracket) ? ParseArrayInitializer() : ParseExpression();
        var span = From(names[0]);
        Expect(Semicolon);
        return type is ArrayTypeStatement arrayType
            ? new ArrayDeclarationStatement(span, namesSpan, names.ToArray(), arrayType, defaultValue, documentation.ToArray())
            : new DeclarationStatement(span, namesSpan, names.ToArray(), type, defaultValue, documentation.ToArray());
    }

    private TypeStatement ParseType()
    {
        if (Is(TokenType.Array))
            return ParseArrayType();
        if (!Is(Identifier))
        {
            Expected("Type name");
            return new TypeStatement(AfterPrevious(), string.Empty);
        }
        var (name, span) = ParseName("Type name");
        return new TypeStatement(span, name);
    }

    // ARRAY[lo..hi {, lo..hi}] OF T
    private ArrayTypeStatement ParseArrayType()
    {
        var keyword = Next();
        var ranges = new List<ArrayRange>();
        if (Expect(LeftBracket))
        {
            do
            {
                int start = ParseBound();
                Expect(TokenType.Range);
                ranges.Add(new ArrayRange(start, ParseBound()));
            }
            while (Accept(Comma));
            Expect(RightBracket);
        }
        if (ranges.Count == 0)
            ranges.Add(new ArrayRange(0, 0));
        var elementType = string.Empty;
        if (Expect(Of))
        {
            if (Is(Identifier))
                elementType = ParseName("Type name").Name;
            else if (Is(TokenType.Array))
                Error(Current, "Arrays of arrays are not supported");
            else
                Expected("Type name");
        }
        return new ArrayTypeStatement(From(keyword), elementType, ranges.ToArray());
    }

    private int ParseBound()
    {
        bool negative = Accept(Minus);
        if (!Is(IntegerLiteral))
        {
            Expected("Integer");
            return 0;
        }
        var token = Next();
        if (!Literals.TryParseInteger(token.Value, out var value) || value > int.MaxValue)
        {
            Error(token, "Array bound is out of range");
            return 0;
        }
        return negative ? -(int)value : (int)value;
    }

    // ---- statements

    // From the start to the end of the furthest statement (so no trailing ';'), or to the last token
    // consumed when there is no statement.
    private CodeSpan BlockSpan(ICodeElement start, IReadOnlyList<ISyntaxNode> body)
    {
        var last = body.MaxBy(n => n.Offset + n.Length);
        return last is null ? From(start) : CodeSpan.Between(start, last);
    }

    private IStatement[] ParseBlock(bool stopAtCaseLabels = false)
    {
        var statements = new List<IStatement>();
        while (!EndsBlock(Kind) && !(stopAtCaseLabels && IsCaseLabelStart()))
        {
            _cancellation.ThrowIfCancellationRequested();
            statements.AddRange(ParseStatement());
        }
        return statements.ToArray();
    }

    // One statement; a function block call gives its argument assignments as well. Consumes at least one token.
    private IStatement[] ParseStatement()
    {
        var start = Current;
        switch (start.Type)
        {
            case Semicolon:
                Next();
                return [new EmptyStatement(CodeSpan.Of(start))];
            case DocLine:
                return [ParseDocLine()];
            case If:
                return [ParseIf()];
            case Case:
                return [ParseCase()];
            case For:
                return [ParseFor()];
            case While:
                return [ParseWhile()];
            case Repeat:
                return [ParseRepeat()];
            case Exit:
                Next();
                Expect(Semicolon);
                return [new ExitStatement(CodeSpan.Of(start))];
            case Continue:
                Next();
                Expect(Semicolon);
                return [new ContinueStatement(CodeSpan.Of(start))];
            case Return:
                Next();
                Expect(Semicolon);
                return [new ReturnStatement(CodeSpan.Of(start))];
            case Identifier:
                return ParseIdentifierStatement();
            default:
                Unexpected(Next());
                SkipStatement();
                return [];
        }
    }

    // IF c THEN ... {ELSIF c THEN ...} [ELSE ...] END_IF
    private IfStatement ParseIf()
    {
        var keyword = Next();
        var condition = ParseExpression();
        Expect(Then);
        var body = ParseBlock();
        var elseIfs = new List<ElseIfStatement>();
        while (Is(Elsif))
        {
            var elsif = Next();
            var elsifCondition = ParseExpression();
            Expect(Then);
            var elsifBody = ParseBlock();
            elseIfs.Add(new ElseIfStatement(BlockSpan(elsif, elsifBody), elsif, elsifCondition, elsifBody));
        }
        var @else = ParseElse();
        Expect(EndIf);
        var span = From(keyword);
        Accept(Semicolon);
        return new IfStatement(span, keyword, condition, body, elseIfs.ToArray(), @else);
    }

    private ElseStatement? ParseElse()
    {
        if (!Is(Else))
            return null;
        var keyword = Next();
        var body = ParseBlock();
        return new ElseStatement(BlockSpan(keyword, body), keyword, body);
    }

    // CASE c OF 1, 3..5: ... ELSE ... END_CASE
    private CaseOfStatement ParseCase()
    {
        var keyword = Next();
        var condition = ParseExpression();
        Expect(Of);
        var cases = new List<CaseStatement>();
        while (!EndsBlock(Kind))
        {
            if (!IsCaseLabelStart())
            {
                Error(Current, $"Case label expected, found {Describe(Current)}");
                Next();
                SkipStatement();
                continue;
            }
            var labels = new List<IExpression>();
            do
                labels.Add(ParseCaseLabel());
            while (Accept(Comma));
            var labelsSpan = CodeSpan.Between(labels[0], labels[^1]);
            Expect(Colon);
            var body = ParseBlock(stopAtCaseLabels: true);
            cases.Add(new CaseStatement(BlockSpan(labels[0], body), labelsSpan, labels.ToArray(), body));
        }
        var @else = ParseElse();
        Expect(EndCase);
        var span = From(keyword);
        Accept(Semicolon);
        return new CaseOfStatement(span, keyword, condition, cases.ToArray(), @else);
    }

    private bool IsCaseLabelStart() => Kind switch
    {
        IntegerLiteral or Minus or TokenType.Range => true,
        Identifier => Peek(1).Type is Colon or Comma or TokenType.Range,
        _ => false,
    };

    // 5 or 3..5; a missing bound gives an InvalidExpression.
    private IExpression ParseCaseLabel()
    {
        IExpression left = Is(TokenType.Range) ? Missing("Lower bound") : ParseExpression();
        if (!Accept(TokenType.Range))
            return left;
        var right = Is(Colon) || Is(Comma) ? Missing("Upper bound") : ParseExpression();
        return new RangeExpression(From(left), left, right);
    }

    // FOR i := a TO b [BY s] DO ... END_FOR
    private ForStatement ParseFor()
    {
        var keyword = Next();
        var start = Current;
        var name = string.Empty;
        if (Is(Identifier))
            name = Next().Value;
        else
            Expected("Counter variable");
        var targetSpan = name.Length > 0 ? CodeSpan.Of(start) : AfterPrevious();
        Expect(Assign);
        var initial = ParseExpression();
        var counter = new AssignmentStatement(From(start), targetSpan, new VariableAssignmentTarget(name), initial, []);
        Expect(To);
        var limit = ParseExpression();
        var iterator = Accept(By) ? ParseExpression() : null;
        Expect(Do);
        var body = ParseBlock();
        Expect(EndFor);
        var span = From(keyword);
        Accept(Semicolon);
        return new ForStatement(span, keyword, counter, limit, iterator, body);
    }

    // WHILE c DO ... END_WHILE
    private WhileStatement ParseWhile()
    {
        var keyword = Next();
        var condition = ParseExpression();
        Expect(Do);
        var body = ParseBlock();
        Expect(EndWhile);
        var span = From(keyword);
        Accept(Semicolon);
        return new WhileStatement(span, keyword, condition, body);
    }

    // REPEAT ... UNTIL c END_REPEAT
    private RepeatStatement ParseRepeat()
    {
        var keyword = Next();
        var body = ParseBlock();
        Expect(Until);
        var condition = ParseExpression();
        Expect(EndRepeat);
        var span = From(keyword);
        Accept(Semicolon);
        return new RepeatStatement(span, keyword, body, condition);
    }

    // Assignments to x, a[i], x.3, inst.in and inst.arr[i]; or a call inst(...).
    private IStatement[] ParseIdentifierStatement()
    {
        int k = 1;
        while (Peek(k).Type == Dot && Peek(k + 1).Type == Identifier)
            k += 2;
        if (Peek(k).Type == LeftParen)
            return ParseInvocation();

        var first = Next();
        var name = first.Value;
        IAssignmentTarget target;
        var targetNodes = new List<IExpression>();
        if (Is(LeftBracket))
        {
            var indexes = ParseIndexList();
            target = new ArrayAssignmentTarget(name, indexes);
            targetNodes.AddRange(indexes);
        }
        else if (Is(Dot) && Peek(1).Type == IntegerLiteral)
        {
            Next();
            target = new BitAssignmentTarget(name, ParseInteger());
        }
        else if (Is(Dot) && Peek(1).Type == Identifier)
        {
            Next();
            var memberToken = Next();
            var member = new VariableExpression(CodeSpan.Of(memberToken), memberToken.Value);
            targetNodes.Add(member);
            if (Is(LeftBracket))
            {
                var indexes = ParseIndexList();
                target = new IdentifierArrayVariableAccessByDotAssignmentTarget(name, member, indexes);
                targetNodes.AddRange(indexes);
            }
            else
            {
                target = new IdentifierVariableAccessByDotAssignmentTarget(name, member);
            }
        }
        else if (Is(Dot))
        {
            var dot = Next();
            Expected("Member name");
            SkipStatement();
            return [new InvalidAssignmentByDotStatement(CodeSpan.Between(first, dot), name)];
        }
        else
        {
            target = new VariableAssignmentTarget(name);
        }

        var targetSpan = From(first);
        if (!Expect(Assign))
        {
            SkipStatement();
            return [];
        }
        var expression = ParseExpression();
        var span = From(first);
        Expect(Semicolon);
        return [new AssignmentStatement(span, targetSpan, target, expression, targetNodes)];
    }

    // inst(in := e, out => v); gives the input assignments, the call, then the output assignments.
    private IStatement[] ParseInvocation()
    {
        var (name, nameSpan) = ParseName("Name");
        Next();
        var inputs = new List<AssignmentStatement>();
        var outputs = new List<AssignmentStatement>();
        if (!Is(RightParen))
        {
            do
            {
                if (Is(Identifier) && Peek(1).Type == Assign)
                    inputs.Add(ParseInputArgument(name));
                else if (Is(Identifier) && Peek(1).Type == OutputAssign && Peek(2).Type == Identifier)
                    outputs.Add(ParseOutputArgument(name));
                else
                    Expected("Argument 'name := value' or 'name => variable'");
                if (!Is(Comma) && !Is(RightParen))
                    SkipArgument();
            }
            while (Accept(Comma));
        }
        Expect(RightParen);
        var span = From(nameSpan);
        Expect(Semicolon);
        var call = new IdentifierInvocationStatement(span, nameSpan, name, inputs.ToArray(), outputs.ToArray());
        return [.. inputs, call, .. outputs];
    }

    // in := e, as the assignment inst.in := e
    private AssignmentStatement ParseInputArgument(string instance)
    {
        var parameter = Next();
        Next();
        var member = new VariableExpression(CodeSpan.Of(parameter), parameter.Value);
        var expression = ParseExpression();
        return new AssignmentStatement(From(parameter), member, new IdentifierVariableAccessByDotAssignmentTarget(instance, member), expression, [member]);
    }

    // out => v, as the assignment v := inst.out (the read spans "out", the statement "out => v")
    private AssignmentStatement ParseOutputArgument(string instance)
    {
        var parameter = Next();
        Next();
        var variable = Next();
        var read = new IdentifierVariableAccessByDotExpression(CodeSpan.Of(parameter), instance, parameter.Value);
        return new AssignmentStatement(From(parameter), CodeSpan.Of(variable), new VariableAssignmentTarget(variable.Value), read, []);
    }

    // Skips a broken call argument up to the ',' or ')' that ends it.
    private void SkipArgument()
    {
        int depth = 0;
        while (!EndsBlock(Kind) && !IsStatementKeyword(Kind) && !Is(Semicolon) && !Is(DocLine))
        {
            if (depth == 0 && (Is(Comma) || Is(RightParen)))
                return;
            if (Is(LeftParen) || Is(LeftBracket))
                depth++;
            else if (Is(RightParen) || Is(RightBracket))
                depth--;
            Next();
        }
    }
}
