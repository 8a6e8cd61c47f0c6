/*
 * Requires variable declarations to precede executable statements among a node's direct children.
 * Any other statement that starts before the last declaration is reported at its general error
 * position.
 */
using Jalmenex.STLanguage.SyntaxTree;

using System.Collections.Generic;
using System.Linq;


using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class StatementsOrderAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            // Only direct children are examined; nested blocks get their own check when their node
            // is analyzed.
            var children = node.InnerNode.Children.ToArray();
            var variableStatements = children.OfType<VariableStatement>().ToArray();
            // A node without declarations has nothing to order, so it yields no errors.
            if (!variableStatements.Any())
            {
                yield break;
            }

            // Offsets are source positions. With declarations at 0 and 120 and an assignment at
            // 50, the assignment is reported once.
            int lastVariableStatementOffset = variableStatements.Max(s => s.Offset);
            // Empty statements, type definitions and documentation lines may appear anywhere. Of
            // the remaining children, only BaseStatement instances can be reported.
            var actions = children.Where(n => !(n is EmptyStatement))
                                       .Where(n => !(n is VariableStatement))
                                       .Where(n => !(n is TypeStatement))
                                       .Where(n => !(n is DocumentationLineStatement))
                                       .Where(n => n.Offset < lastVariableStatementOffset)
                                       .OfType<BaseStatement>();

            foreach (var action in actions)
            {
                yield return new ProgramError(action.GeneralErrorPosition, STLanguage.ProgramError_CantHaveStatementsBeforeDeclarations, environment.SourceFileId);
            }
        }
    }
}                         
