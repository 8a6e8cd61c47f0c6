/*
 * Requires that an input variable section declares at least one variable, yielding one error at
 * the section's general position when it declares none; any other node yields nothing.
 */
using StParser;
using StParser.Statements;
using Jalmenex.STLanguage.Properties;
using System.Collections.Generic;
using System.Linq;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class VariableInputStatementAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not VariableStatement { Type: DeclarationType.Input } varStat)
            {
                yield break;
            }

            // Only direct children that are DeclarationStatement instances are counted.
            if (!node.InnerNode.Children.OfType<DeclarationStatement>().Any())
            {
                yield return new ProgramError(varStat.GeneralErrorPosition,
                    Resources.ProgramError_AtLeastOneInputVariableDeclarationIsRequired, environment.SourceFileId);
            }
        }
    }
}
