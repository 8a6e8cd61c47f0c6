/*
 * Checks a range expression: both bounds must be integer literals, and the left bound must be
 * lower than the right.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Expressions;
    using StParser.Types;

    public class RangeAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            ISyntaxNode inner = node.InnerNode;
            if (inner is not RangeExpression re)
                yield break;

            // Every range node gets type Undefined before any check, whether or not errors follow.
            node.Type = StType.Undefined;

            IntegerExpression? left = re.Left as IntegerExpression;
            IntegerExpression? right = re.Right as IntegerExpression;

            // Each bound is checked on its own, so both can be reported for one range.
            if (left is null)
            {
                yield return new ProgramError(re.Left, Jalmenex.STLanguage.Properties.Resources.ProgramError_MustBeIntLiteral, environment.SourceFileId);
            }

            if (right is null)
            {
                yield return new ProgramError(re.Right, Jalmenex.STLanguage.Properties.Resources.ProgramError_MustBeIntLiteral, environment.SourceFileId);
            }

            // This runs only when both bounds are literals. Equal bounds fail too, so 5..5 is
            // reported while 1..10 passes.
            if (left is not null && right is not null && left.Value >= right.Value)
            {
                yield return new ProgramError(re, Jalmenex.STLanguage.Properties.Resources.ProgramError_LeftIsNotLowerThenRightInRange, environment.SourceFileId);
            }
        }
    }
}
