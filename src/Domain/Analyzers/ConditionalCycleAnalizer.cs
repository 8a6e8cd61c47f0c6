/*
 * Base for analyzers of conditional statements of type T. It reports an error when the statement's
 * condition, as typed on its child syntax node, is not equivalent to Bool. Nodes of other kinds
 * yield nothing. The class has no abstract members, so a subclass only fixes T.
 */
using System.Collections.Generic;
using Jalmenex.STLanguage.Properties;
using StParser;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public abstract class ConditionalCycleAnalizer<T> :
        IExpressionAnalizer
        where T : ConditionalStatement
    {
        public IEnumerable<ProgramError> Analize(Jalmenex.STLanguage.SyntaxTree.SyntaxNode node, ProgramEnvironment environment)
        {
            if (!(node.InnerNode is T statement))
            {
                yield break;
            }

            // SelectByInner throws if no child node wraps the condition.
            if (!StType.Bool.AreEquivalent(node.Children.SelectByInner(statement.Condition).Type))
            {
                yield return new ProgramError(statement.Condition,
                                              Resources.ProgramError_ConditionMustBeOfTypeBool,
                                              environment.SourceFileId);
            }
        }
    }
}
