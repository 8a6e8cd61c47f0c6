// Replaces the outside parser library StParser; written from the calls that src/ makes to it.
// Tokens and the lexer.
namespace StParser;

public enum TokenType
{
    None,
    EndOfFile,
    COMMENTARY,
    DocLine,
    Unspecified,
    Identifier,
    IntegerLiteral,
    RealLiteral,
    TimeLiteral,
    DateTimeLiteral,

    Function, EndFunction, FunctionBlock, EndFunctionBlock, Program, EndProgram,
    Var, VarInput, VarOutput, Constant, EndVar, Array, Of,
    If, Then, Elsif, Else, EndIf, Case, EndCase,
    For, To, By, Do, EndFor, While, EndWhile, Repeat, Until, EndRepeat,
    Exit, Continue, Return,
    And, Or, Xor, Not, Mod, True, False,

    Assign, OutputAssign, Plus, Minus, Star, Slash, Power,
    Equal, NotEqual, Less, Greater, LessOrEqual, GreaterOrEqual,
    LeftParen, RightParen, LeftBracket, RightBracket, Comma, Semicolon, Colon, Dot, Range,
}

public class Token : ICodeElement
{
    public Token(int offset, int line, int column, string value, TokenType type)
    {
        Offset = offset;
        Line = line;
        Column = column;
        Value = value ?? string.Empty;
        Type = type;
    }

    public TokenType Type { get; }
    public int Offset { get; }
    public int Length => Value.Length;
    public int Line { get; }
    public int Column { get; }
    internal string Value { get; }

    public override string ToString() => Value;
}

public static class TokenTypeExtensions
{
    internal const string DocLineMarker = "///";

    private static readonly Dictionary<TokenType, string> Spellings = new()
    {
        [TokenType.Function] = "FUNCTION", [TokenType.EndFunction] = "END_FUNCTION",
        [TokenType.FunctionBlock] = "FUNCTION_BLOCK", [TokenType.EndFunctionBlock] = "END_FUNCTION_BLOCK",
        [TokenType.Program] = "PROGRAM", [TokenType.EndProgram] = "END_PROGRAM",
        [TokenType.Var] = "VAR", [TokenType.VarInput] = "VAR_INPUT", [TokenType.VarOutput] = "VAR_OUTPUT",
        [TokenType.Constant] = "CONSTANT", [TokenType.EndVar] = "END_VAR", [TokenType.Array] = "ARRAY", [TokenType.Of] = "OF",
        [TokenType.If] = "IF", [TokenType.Then] = "THEN", [TokenType.Elsif] = "ELSIF", [TokenType.Else] = "ELSE",
        [TokenType.EndIf] = "END_IF", [TokenType.Case] = "CASE", [TokenType.EndCase] = "END_CASE",
        [TokenType.For] = "FOR", [TokenType.To] = "TO", [TokenType.By] = "BY", [TokenType.Do] = "DO", [TokenType.EndFor] = "END_FOR",
        [TokenType.While] = "WHILE", [TokenType.EndWhile] = "END_WHILE", [TokenType.Repeat] = "REPEAT",
        [TokenType.Until] = "UNTIL", [TokenType.EndRepeat] = "END_REPEAT",
        [TokenType.Exit] = "EXIT", [TokenType.Continue] = "CONTINUE", [TokenType.Return] = "RETURN",
        [TokenType.And] = "AND", [TokenType.Or] = "OR", [TokenType.Xor] = "XOR", [TokenType.Not] = "NOT",
        [TokenType.Mod] = "MOD", [TokenType.True] = "TRUE", [TokenType.False] = "FALSE",
        [TokenType.Assign] = ":=", [TokenType.OutputAssign] = "=>", [TokenType.Plus] = "+", [TokenType.Minus] = "-",
        [TokenType.Star] = "*", [TokenType.Slash] = "/", [TokenType.Power] = "**",
        [TokenType.Equal] = "=", [TokenType.NotEqual] = "<>", [TokenType.Less] = "<", [TokenType.Greater] = ">",
        [TokenType.LessOrEqual] = "<=", [TokenType.GreaterOrEqual] = ">=",
        [TokenType.LeftParen] = "(", [TokenType.RightParen] = ")", [TokenType.LeftBracket] = "[", [TokenType.RightBracket] = "]",
        [TokenType.Comma] = ",", [TokenType.Semicolon] = ";", [TokenType.Colon] = ":", [TokenType.Dot] = ".", [TokenType.Range] = "..",
        // Kinds without a fixed spelling are described in angle brackets, so no identifier can equal them.
        [TokenType.None] = "", [TokenType.EndOfFile] = "<end of file>", [TokenType.COMMENTARY] = "<comment>",
        [TokenType.Unspecified] = "<unknown>", [TokenType.Identifier] = "<identifier>",
        [TokenType.IntegerLiteral] = "<integer>", [TokenType.RealLiteral] = "<real>",
        [TokenType.TimeLiteral] = "<time literal>", [TokenType.DateTimeLiteral] = "<date and time literal>",
    };

    internal static readonly Dictionary<string, TokenType> Keywords = Spellings
        .Where(p => p.Value.Length > 0 && char.IsLetter(p.Value[0]))
        .ToDictionary(p => p.Value, p => p.Key, StringComparer.OrdinalIgnoreCase);

    // Longest spellings first, so that ":=" wins over ":".
    internal static readonly (string Spelling, TokenType Type)[] Operators = Spellings
        .Where(p => p.Key >= TokenType.Assign)
        .OrderByDescending(p => p.Value.Length)
        .Select(p => (p.Value, p.Key))
        .ToArray();

    // The user-visible spelling of a token kind. A value, when given, is the token's own text;
    // for DocLine the marker is put in front of it.
    public static string ToUserString(this TokenType type, string? value = null)
    {
        if (type == TokenType.DocLine)
            return DocLineMarker + value;
        if (!string.IsNullOrEmpty(value) && type is TokenType.Identifier or TokenType.IntegerLiteral or TokenType.RealLiteral
                or TokenType.TimeLiteral or TokenType.DateTimeLiteral or TokenType.Unspecified or TokenType.COMMENTARY)
            return value;
        return Spellings.TryGetValue(type, out var s) ? s : type.ToString();
    }
}

public class Lexer
{
    public IEnumerable<Token> Analyze(string text) => Analyze(text, CancellationToken.None);

    public Task<IEnumerable<Token>> AnalyzeAsync(string text, CancellationToken cancellationToken)
        => Task.Run(() => Analyze(text, cancellationToken), cancellationToken);

    private static IEnumerable<Token> Analyze(string text, CancellationToken cancellationToken)
    {
        text ??= string.Empty;
        var tokens = new List<Token>();
        int i = 0, line = 1, column = 1;

        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\r' || c == '\n')
            {
                i += c == '\r' && At(text, i + 1) == '\n' ? 2 : 1;
                line++;
                column = 1;
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                i++;
                column++;
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();

            var (length, type) = Scan(text, i);
            var value = text.Substring(i, length);
            tokens.Add(new Token(i, line, column, value, type));
            // Only block comments run over several lines.
            for (int k = 0; k < value.Length; k++)
            {
                if (value[k] == '\n' || (value[k] == '\r' && At(value, k + 1) != '\n'))
                {
                    line++;
                    column = 1;
                }
                else if (value[k] != '\r')
                {
                    column++;
                }
            }
            i += length;
        }

        tokens.Add(new Token(text.Length, line, column, string.Empty, TokenType.EndOfFile));
        return tokens;
    }

    private static char At(string text, int i) => i < text.Length ? text[i] : '\0';

    private static (int Length, TokenType Type) Scan(string text, int start)
    {
        char c = text[start];
        int i = start;

        if (c == '/' && At(text, i + 1) == '/')
        {
            while (i < text.Length && text[i] != '\r' && text[i] != '\n') i++;
            return (i - start, At(text, start + 2) == '/' ? TokenType.DocLine : TokenType.COMMENTARY);
        }
        if (c == '(' && At(text, i + 1) == '*')
        {
            int end = text.IndexOf("*)", i + 2, StringComparison.Ordinal);
            // An unclosed comment runs to the end and is left for the parser to report.
            return end < 0 ? (text.Length - start, TokenType.Unspecified) : (end + 2 - start, TokenType.COMMENTARY);
        }
        if (char.IsLetter(c) || c == '_')
        {
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            var word = text.Substring(start, i - start);
            if (At(text, i) == '#')
                return ScanTypedLiteral(text, start, i, word);
            return (i - start, TokenTypeExtensions.Keywords.TryGetValue(word, out var keyword) ? keyword : TokenType.Identifier);
        }
        if (char.IsDigit(c))
        {
            i = SkipDigits(text, i);
            if (At(text, i) == '#')
            {
                // Based integers such as 16#FF.
                i++;
                while (i < text.Length && (Uri.IsHexDigit(text[i]) || text[i] == '_')) i++;
                return (i - start, TokenType.IntegerLiteral);
            }
            if (At(text, i) == '.' && char.IsDigit(At(text, i + 1)))
            {
                i = SkipDigits(text, i + 1);
                if ((At(text, i) == 'e' || At(text, i) == 'E')
                    && (char.IsDigit(At(text, i + 1)) || (At(text, i + 1) is '+' or '-' && char.IsDigit(At(text, i + 2)))))
                    i = SkipDigits(text, i + 2);
                return (i - start, TokenType.RealLiteral);
            }
            return (i - start, TokenType.IntegerLiteral);
        }
        if (c == '\'' || c == '"')
        {
            // Strings are not part of the language: one token for the parser to report.
            i++;
            while (i < text.Length && text[i] != c && text[i] != '\n' && text[i] != '\r') i++;
            return ((At(text, i) == c ? i + 1 : i) - start, TokenType.Unspecified);
        }
        foreach (var (op, type) in TokenTypeExtensions.Operators)
        {
            if (string.CompareOrdinal(text, start, op, 0, op.Length) == 0)
                return (op.Length, type);
        }
        return (char.IsSurrogatePair(text, start) ? 2 : 1, TokenType.Unspecified);
    }

    private static int SkipDigits(string text, int i)
    {
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '_')) i++;
        return i;
    }

    // T#, TIME#, DT# and DATE_AND_TIME# literals; any other prefix gives one token for the parser to report.
    private static (int, TokenType) ScanTypedLiteral(string text, int start, int hash, string prefix)
    {
        var type = prefix.ToUpperInvariant() switch
        {
            "T" or "TIME" => TokenType.TimeLiteral,
            "DT" or "DATE_AND_TIME" => TokenType.DateTimeLiteral,
            _ => TokenType.Unspecified,
        };
        int i = hash + 1;
        while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '.' or ':'
                                   || (text[i] == '-' && type != TokenType.TimeLiteral)))
            i++;
        return (i - start, type);
    }
}
