/*
 * Turns source text into trees by lexing, dropping end-of-file tokens and running the StParser
 * parser. The overload taking a file id also wraps the result as an abstract syntax tree and lets
 * the static analyzer update it. It converts any exception into a tree with no nodes and a single
 * error carrying the exception message. The parse-only overload does no analysis and lets
 * exceptions propagate.
 */
using System;
using System.Linq;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;

namespace Jalmenex.STLanguage.Domain;

public sealed class ParseService : IParseService
{
    private readonly IStaticAnalyzer _staticAnalyzer;

    public ParseService(IStaticAnalyzer staticAnalyzer)
    {
        _staticAnalyzer = staticAnalyzer;
    }

    public AbstractSyntaxTree ParseSourceCode(string sourceCode, string sourceFileId)
    {
        try
        {
            var tokens = new Lexer().Analyze(sourceCode)
                .Where(t => t.Type != TokenType.EndOfFile)
                .ToArray();

            var parser = new StParser.Parsers.Parser();
            var parsedTree = parser.Parse(tokens, sourceCode);
            var ast = AbstractSyntaxTree.From(parsedTree, sourceFileId);
            _staticAnalyzer.UpdateTree(ast);

            return ast;
        }
        catch (Exception e)
        {
            return new AbstractSyntaxTree(
                new []{new ProgramError(0, -1, 0,0, e.Message, sourceFileId)},
                Array.Empty<SyntaxNode>(),
                sourceFileId);
        }
    }

    public ParseSyntaxTree ParseSourceCode(string sourceCode)
    {

        var tokens = new Lexer().Analyze(sourceCode)
                .Where(t => t.Type != TokenType.EndOfFile)
                .ToArray();

        var parser = new StParser.Parsers.Parser();
        return parser.Parse(tokens, sourceCode);

    }
}
