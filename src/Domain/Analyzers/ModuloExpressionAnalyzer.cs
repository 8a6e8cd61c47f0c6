/*
 * Reports a modulo expression when either operand has Real type. It reuses the wrong-arguments
 * message, formatted with the expression's operation.
 */
using System.Collections.Generic;


using StParser;
using StParser.Types;
using StParser.Expressions;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    internal sealed class ModuloExpressionAnalyzer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (!(statement is ModuloExpression me))
            {
                yield break;
            }

            // Passes only when neither side is Real. For example, INT MOD INT passes while INT MOD
            // REAL is reported.
            if (me.Left.Type != StType.Real && me.Right.Type != StType.Real)
            {
                yield break;
            }

            string error = string.Format(STLanguage.ProgramError_FunctionInvocationWrongArguments, me.Operation);
            yield return new ProgramError(node.InnerNode, error, environment.SourceFileId);
        }
    }
}
