/*
 * Reports an error on a power-of expression when either operand's type is StType.Int, and passes
 * it when neither is. Operand types are compared with != rather than AreEquivalent.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Expressions;
    using StParser.Types;
    internal class PowerOfExpressionAnalyzer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not PowerOfExpression expression)
                yield break;

            if (expression.Left.Type != StType.Int && expression.Right.Type != StType.Int)
                yield break;

            // The message is formatted with the expression's operation.
            string errorMessage = string.Format(Jalmenex.STLanguage.Properties.Resources.ProgramError_FunctionInvocationWrongArguments, expression.Operation);
            yield return new ProgramError(node.InnerNode, errorMessage, environment.SourceFileId);
        }
    }
}
