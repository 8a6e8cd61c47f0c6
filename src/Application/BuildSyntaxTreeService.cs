/*
 * Turns ST source text into an AbstractSyntaxTree by lexing it, dropping comment tokens, parsing,
 * converting the parse tree and attaching static-analysis errors. The sync and async entry points
 * share BuildTreeByParseTree, so both paths produce the same analysis. RebuildTree re-checks an
 * existing tree instead. An exception thrown while building is caught and returned as a tree
 * holding one ProgramError with the exception message and no nodes, so callers get a tree rather
 * than the exception.
 */
using Jalmenex.STLanguage.Domain;
using Jalmenex.STLanguage.Domain.Analyzers;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Parsers;

namespace Jalmenex.STLanguage.Application
{
    public class BuildSyntaxTreeService
    {

        /// <summary>
        /// Analyzer run on every built or rebuilt tree. The constructor rejects null.
        /// </summary>
        private readonly IStaticAnalyzer _staticAnalyzer;

        public BuildSyntaxTreeService(IStaticAnalyzer staticAnalyzer)
        {
            _staticAnalyzer = staticAnalyzer ?? throw new ArgumentNullException(nameof(staticAnalyzer));
        }

        public AbstractSyntaxTree BuildTree(string document,
                                            string sourceFile,
                                            ProgramEnvironment oldEnvironment = null)
        {
            try
            {
                var parsedTree = BuildParseSyntaxTree(document);
                return BuildTreeByParseTree(parsedTree, sourceFile, oldEnvironment);
            }
            catch (Exception ex)
            {
                return new AbstractSyntaxTree(
                           [new ProgramError(0, -1, 0, 0, ex.Message, sourceFile)],
                           Array.Empty<SyntaxNode>(),
                           sourceFile);
            }
        }

        public async Task<AbstractSyntaxTree> BuildTreeAsync(string document,
                                                             string sourceFile,
                                                             CancellationToken token,
                                                             ProgramEnvironment oldEnvironment = null)
        {
            try
            {
                // If cancellation makes the lexer or parser throw, that exception is caught below
                // and returned as an error tree like any other failure.
                var parsedTree = await BuildParseSyntaxTreeAsync(document, token);
                return BuildTreeByParseTree(parsedTree, sourceFile, oldEnvironment);
            }
            catch (Exception ex)
            {
                return new AbstractSyntaxTree(
                           [new ProgramError(0, -1, 0, 0, ex.Message, sourceFile)],
                           Array.Empty<SyntaxNode>(),
                           sourceFile);
            }

        }

        public AbstractSyntaxTree RebuildTree(object changes, AbstractSyntaxTree oldTree, string sourceFile)
        {
            try
            {

                // Re-runs analysis on the existing tree in place and returns the same instance,
                // without lexing or parsing the source again.
                var analysis = _staticAnalyzer.AnalizeTree(oldTree);
                // UpdateErrors is used here while a fresh build uses AddErrors, so a re-check
                // replaces the earlier analysis findings and keeps the parse errors.
                oldTree.UpdateErrors(analysis.Distinct());

                return oldTree;
            }
            catch (Exception ex)
            {
                return new AbstractSyntaxTree(
                           [new ProgramError(0, -1, 0, 0, ex.Message, sourceFile)],
                           Array.Empty<SyntaxNode>(),
                           sourceFile);
            }
        }

        private AbstractSyntaxTree BuildTreeByParseTree(ParseSyntaxTree parsedTree,
                                                        string sourceFileId,
                                                        ProgramEnvironment oldEnvironment = null)
        {
            var ast = AbstractSyntaxTree.From(parsedTree, sourceFileId);
            // Environment is assigned before analysis runs, so the analyzer works on a tree that
            // already carries the previous environment, or null if none was passed.
            ast.Environment = oldEnvironment;

            // ToArray enumerates the analyzer's results once, and Distinct then drops duplicate
            // findings before they are added to the parse errors.
            var analysis = _staticAnalyzer.AnalizeTree(ast).ToArray();

            ast.AddErrors(analysis.Distinct());

            return ast;
        }

        private static ParseSyntaxTree BuildParseSyntaxTree(string document)
        {
            var tokens = new StParser.Lexer().Analyze(document);
            // Comment tokens are removed so the parser sees only code tokens, while the full
            // document text is still passed alongside them.
            return new Parser().Parse([.. tokens.Where(t => t.Type != TokenType.COMMENTARY)], document);
        }

        private static async Task<ParseSyntaxTree> BuildParseSyntaxTreeAsync(string document, CancellationToken token)
        {
            var tokens = await new StParser.Lexer().AnalyzeAsync(document, token);
            return await new Parser().ParseAsync([.. tokens.Where(t => t.Type != TokenType.COMMENTARY)], document, token);
        }
    }
}
