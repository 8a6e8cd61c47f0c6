/*
 * Validates the documentation lines of a function declaration by passing them to a
 * DocumentationAnalyzer together with the source file id. Functions without documentation lines
 * produce no errors.
 */
using System.Collections.Generic;
using StParser;
using Jalmenex.STLanguage.SyntaxTree;
using Jalmenex.STLanguage.Domain.Analyzers;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    internal class FunctionDocumentationAnalyzer : IExpressionAnalizer
    {
        /// <summary>
        /// This list adds outputdescription to the four names used for function blocks.
        /// </summary>
        private readonly DocumentationAnalyzer _analyzer = new DocumentationAnalyzer(
            "description",
            "author",
            "groupname",
            "outputdescription",
            "password");

        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is FunctionStatement functionStatement)
            {
                // An empty documentation collection exits before the shared analyzer is called.
                if (functionStatement.DocumentationStatements.Count == 0)
                {
                    yield break;
                }

                foreach (var error in _analyzer.Analyze(functionStatement.DocumentationStatements, environment.SourceFileId))
                {
                    yield return error;
                }
            }
        }
    }
}
