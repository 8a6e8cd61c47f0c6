/*
 * Requires the IF condition and every ELSIF condition to have Bool type. The check uses the types
 * recorded on the syntax nodes wrapping the conditions.
 */
using System.Collections.Generic;
using System.Linq;


using StParser;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class IfStatementAnalizer : IExpressionAnalizer
    {        
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (!(statement is IfStatement ifStatement)) { yield break; }

            // First throws InvalidOperationException if no child wraps the condition, so the tree
            // must contain a node for it.
            if (node.Children.First(ch => ch.InnerNode == ifStatement.Condition).Type != StType.Bool)
            {
                yield return new ProgramError(ifStatement.Condition, STLanguage.ProgramError_IfConditionShouldBeOfBoolType, environment.SourceFileId);
            }

            // Each ELSIF child is checked separately, and each failing one yields its own error.
            foreach (var elsif in node.Children.Where(n => n.InnerNode is ElseIfStatement))
            {
                // The first expression child of each ELSIF node is taken as its condition.
                var condition = elsif.Children.First(ch => ch.InnerNode is IExpression);
                if (condition.Type != StType.Bool)
                {
                    yield return new ProgramError(condition.InnerNode, STLanguage.ProgramError_ElsifConditionShouldBeOfBoolType, environment.SourceFileId);
                }
            }
        }
    }
}
