/*
 * Validates the documentation lines of a function block declaration by passing them to a
 * DocumentationAnalyzer together with the source file id. Blocks without documentation lines
 * produce no errors.
 */
using System.Collections.Generic;
using StParser;
using Jalmenex.STLanguage.SyntaxTree;
using Jalmenex.STLanguage.Domain.Analyzers;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    internal class FunctionBlockTemplateDocumentationAnalyzer : IExpressionAnalizer
    {
        /// <summary>
        /// Unlike the list in FunctionDocumentationAnalyzer, this one has no outputdescription
        /// entry.
        /// </summary>
        private readonly DocumentationAnalyzer _analyzer = new DocumentationAnalyzer(
            "description",
            "author",
            "groupname",
            "password");

        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is FunctionBlockStatement blockStatement)
            {
                // An empty documentation collection exits before the shared analyzer is called.
                if (blockStatement.DocumentationStatements.Count == 0)
                {
                    yield break;
                }

                foreach (var error in _analyzer.Analyze(blockStatement.DocumentationStatements, environment.SourceFileId))
                {
                    yield return error;
                }
            }
        }
    }
}
