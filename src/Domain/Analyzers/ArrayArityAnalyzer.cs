/*
 * Reports an error when an array element access uses a different number of indices than the array
 * variable has declared ranges. Nodes that are not index accesses, unknown variables and non-array
 * variables yield nothing.
 */
using System.Collections.Generic;
using System.Linq;
using StParser;
using StParser.Expressions;
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser.Types;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class ArrayArityAnalyzer
        : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (!(node.InnerNode is IArrayIndexInvocationExpression arrayIndexInvocationExpression))
            {
                yield break;
            }

            // The variable is looked up by name in the environment; a null result ends the check
            // with no error.
            Jalmenex.STLanguage.Domain.SyntaxTree.Variable variable = environment.GetVariable(arrayIndexInvocationExpression.VariableName);

            if (variable == null)
            {
                yield break;
            }

            if (!(variable.Type is ArrayType arrayType))
            {
                yield break;
            }

            // There is one range per declared dimension. A two-dimensional array accessed as a[1]
            // gives dimensions 2 and invocationsCount 1, which yields one error.
            int dimensions = arrayType.Ranges.Count;

            int invocationsCount = arrayIndexInvocationExpression.InvocationExpressions.Count();

            if (dimensions != invocationsCount)
            {
                string errorMessage = string.Format(Resources.ProgramError_ArrayElementAccessArgumentsCount,
                                                    dimensions,
                                                    invocationsCount);

                // The error is positioned at the whole access expression and carries the
                // environment's source file id.
                yield return new ProgramError(node.InnerNode, 
                                              errorMessage,
                                              environment.SourceFileId);
            }
        }
    }
}
