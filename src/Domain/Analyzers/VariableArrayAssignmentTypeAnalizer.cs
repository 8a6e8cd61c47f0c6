/*
 * Checks an assignment to an indexed variable found in the environment. There must be exactly one
 * index, the type on the index's child node must be equivalent to Int, and an integer literal
 * index must lie inside the first range of the variable's array type.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.Domain.SyntaxTree;
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Expressions;
    using StParser.Statements;
    using StParser.Types;

    public class VariableArrayAssignmentTypeAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not AssignmentStatement statement || statement.Target is not StParser.Assignment.ArrayAssignmentTarget target)
            {
                yield break;
            }

            // An unknown name yields no error here.
            var variable = environment.GetVariable(statement.Target.Identifier);

            if (variable == null)
            {
                yield break;
            }

            var invocations = target.InvocationExpressions.ToArray();

            var invocationCount = invocations.Length;

            // No index and several indices give the same message, and no further check runs.
            if (invocationCount == 0 || invocationCount > 1)
            {
                string errorMessage = Properties.Resources.ProgramError_ArrayValueAssignmentMustHaveAtleasOneArgument;
                yield return new ProgramError(statement.GeneralErrorPosition, errorMessage, environment.SourceFileId);
                yield break;
            }

            var invocationExpression = invocations[0];

            var indexType = node.Children.SelectByInner(invocationExpression).Type;

            // A type error does not stop the range check below.
            if (StType.Int.AreEquivalent(indexType) == false)
            {
                string errorMessage = Properties.Resources.ProgramError_ArrayInvocationMustBeOfTypeUdint;
                yield return new ProgramError(invocationExpression, errorMessage, environment.SourceFileId);
            }

            // Only a literal index is range-checked, and only against the first range. For a
            // variable declared over 0 to 4, index 5 reports "0-4". A variable whose type is not
            // an array skips this check.
            if (invocationExpression is IntegerExpression invocationIndex
                && variable.Type is ArrayType arrayType
                && arrayType.Ranges.Count > 0 
                && (invocationIndex.Value < arrayType.Ranges[0].Start || invocationIndex.Value > arrayType.Ranges[0].End))
            {
                string errorMessage = string.Format(Properties.Resources.ProgramError_ArrayInvocationMustBeWithinRange, $"{arrayType.Ranges[0].Start}-{arrayType.Ranges[0].End}");
                yield return new ProgramError(invocationIndex, errorMessage, environment.SourceFileId);
            }
        }

    }
}
