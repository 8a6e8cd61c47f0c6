/*
 * Checks each function invocation against the declaration found in the environment. The argument
 * types are read in order from the node's children, and the parameter types from the declared
 * arguments. When the two sequences differ, one error names the function. Invocations of functions
 * the environment does not know produce nothing here.
 */
using System.Collections.Generic;
using System.Linq;
using StParser;
using StParser.Expressions;
using StParser.Types;
using Jalmenex.STLanguage.SyntaxTree;
using System;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class FunctionArityAnalizer : IExpressionAnalizer
    {

        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (!(node.InnerNode is FunctionInvocationExpression fie))
            {
                yield break;
            }

            var fd = environment.GetFunction(fie.Name);
            if (fd == null)
            {
                yield break;
            }

            // SequenceEqual also fails on a count mismatch. For example, parameters (INT, REAL)
            // against arguments (INT) differ in length and give the error.
            var parameters = fd.Arguments.Select(a => a.Type);
            var arguments = node.Children.Select(n => n.Type);

            if (!parameters.SequenceEqual(arguments, _typeComparer))
            {
                string message = string.Format(STLanguage.ProgramError_FunctionInvocationWrongArguments, fd.Name);
                yield return new ProgramError(fie, message, environment.SourceFileId);
            }
        }

        private static readonly TypeEquivalenceComparer _typeComparer = new TypeEquivalenceComparer();

        private class TypeEquivalenceComparer : IEqualityComparer<StType>
        {
            /// <summary>
            /// A null type on either side counts as unequal, so an argument whose type was not
            /// resolved fails the whole comparison.
            /// </summary>
            public bool Equals(StType parameter, StType argument)
            {
                return argument != null && parameter != null && parameter.AreEquivalent(argument);
            }

            public int GetHashCode(StType obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
