/*
 * Validates an indexed assignment to an input of a function block instance. It resolves, in turn,
 * the instance variable from the environment, the block template named by that variable's type,
 * and the input whose name matches the target ignoring case. Once the input is found, it checks
 * three things: there is exactly one index, the type stored on the index's child syntax node is
 * equivalent to Int, and an integer literal index lies inside the first range of the input's array
 * type.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.Domain.Compilation;
    using Jalmenex.STLanguage.Domain.SyntaxTree;
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Assignment;
    using StParser.Expressions;
    using StParser.Statements;
    using StParser.Types;

    /// <summary>
    /// Checks an assignment to an array input of a function block instance, written as
    /// instance-dot-input with one index. A wrong index count yields an error; every other early
    /// exit yields no error, so anything it cannot resolve is left to other analyzers.
    /// </summary>
    public class NestedArrayVariableAnalyzer  : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode as AssignmentStatement;
            if (statement == null)
                yield break;

            var target = statement.Target as IdentifierArrayVariableAccessByDotAssignmentTarget;

            if (target is null)
            {
                yield break;
            }

            var variable = environment.GetVariable(target.IdentifierNameBeforeDot);

            if (variable == null)
            {
                yield break;
            }

            if (variable is not VariableAsFunctionBlockInstance)
            {
                yield break;
            }


            // A function block instance whose type has no name throws here instead of yielding an
            // error.
            string typeName = variable.Type.Name ?? throw new InvalidOperationException();

            var fb = environment.GetFunctionBlockTemplate(typeName);

            // SingleOrDefault throws if two inputs differ only in letter case. An unknown template
            // leaves fbVar null, which ends the check.
            var fbVar = fb?.InputVariables.SingleOrDefault(v => string.Equals(v.Name, target.Identifier, StringComparison.OrdinalIgnoreCase));

            if (fbVar == null)
            {
                yield break;
            }

            var invocations = target.InvocationExpressions.ToArray();

            var invocationCount = invocations.Length;

            if (invocationCount == 0 || invocationCount > 1)
            {
                string errorMessage = Properties.Resources.ProgramError_ArrayValueAssignmentMustHaveAtleasOneArgument;
                yield return new ProgramError(statement.GeneralErrorPosition, errorMessage, environment.SourceFileId);
                yield break;
            }

            var invocationExpression = invocations[0];

            var indexType = node.Children.SelectByInner(invocationExpression).Type;

            // This error does not end the check, so a literal index can also get a range error
            // below.
            if (StType.Int.AreEquivalent(indexType) == false)
            {
                string errorMessage = Properties.Resources.ProgramError_ArrayInvocationMustBeOfTypeUdint;
                yield return new ProgramError(invocationExpression, errorMessage, environment.SourceFileId);
            }


            // Only integer literals are checked, and only against the first range. For an input
            // declared over 1 to 10, index 0 or 11 reports "1-10"; a variable index is not
            // range-checked.
            if (invocationExpression is IntegerExpression invocationIndex
                && fbVar.Type is ArrayType arrayType
                && arrayType.Ranges.Count > 0 
                && (invocationIndex.Value < arrayType.Ranges[0].Start || invocationIndex.Value > arrayType.Ranges[0].End))
            {
                string errorMessage = string.Format(Properties.Resources.ProgramError_ArrayInvocationMustBeWithinRange, $"{arrayType.Ranges[0].Start}-{arrayType.Ranges[0].End}");
                yield return new ProgramError(invocationIndex, errorMessage, environment.SourceFileId);
            }
        }
    }
}
