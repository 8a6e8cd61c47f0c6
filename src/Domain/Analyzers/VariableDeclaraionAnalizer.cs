/*
 * Checks declaration statements: each must sit directly inside a VAR block, and every declared
 * name must pass the identifier check.
 */
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Expressions;
using StParser.Statements;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class VariableDeclaraionAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var innerNode = node.InnerNode;
            if (innerNode is not DeclarationStatement declaration) yield break;
            // Only the immediate parent counts. A declaration with no parent is also reported.
            if (node.Parent?.InnerNode is not VariableStatement)
            {
                yield return new ProgramError(declaration, Resources.ProgramError_DeclarationsMustBeInVarBlocks, environment.SourceFileId);
            }
            // Names are still checked after a placement error, giving one error per bad name,
            // positioned at that variable.
            foreach (var variable in declaration.Variables)
            {
                if (!AnalizerHelper.IsIdentifierValid(variable.Name))
                {
                    var messageText = string.Format(Resources.ProgramError_VariableNameContainsInvalidChars, variable.Name);
                    yield return new ProgramError(variable, messageText, environment.SourceFileId);
                }
            }
        }
    }
}
