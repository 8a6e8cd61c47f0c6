/*
 * Validates documentation comments attached to declarations, allowing only the tag "description",
 * by passing them to DocumentationAnalyzer. Declarations without documentation are skipped. Under
 * a variable section, only constant and input declarations are checked.
 */
using System.Collections.Generic;
using StParser;
using StParser.Expressions;
using Jalmenex.STLanguage.Properties;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    internal class DeclarationDocumentationAnalyzer
        : IExpressionAnalizer
    {
        /// <summary>
        /// Tags are lowercased before lookup, so the allowed name is given in lowercase.
        /// </summary>
        private readonly DocumentationAnalyzer _analyzer = new DocumentationAnalyzer(new[] { "description" });


        public IEnumerable<ProgramError> Analize(Jalmenex.STLanguage.SyntaxTree.SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is DeclarationStatement declarationStatement && declarationStatement.DocumentationStatements.Count != 0)
            {
                // A declaration whose parent is not a variable section, or that has no parent, is
                // still checked. A section of any type other than Constant or Input skips it.
                if (node.Parent?.InnerNode is VariableStatement variableStatement)
                {
                    switch (variableStatement.Type)
                    {
                        case DeclarationType.Constant:
                        case DeclarationType.Input:
                            break;
                        default:
                            yield break;
                    }
                }


                foreach (ProgramError error in _analyzer.Analyze(declarationStatement.DocumentationStatements,
                                                                 environment.SourceFileId))
                {
                    yield return error;
                }
            }
        }
    }
}
