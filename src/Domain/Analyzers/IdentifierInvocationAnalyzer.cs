/*
 * Reports an invocation statement whose name is not a known variable, or whose variable's type is
 * not a function block template. Both cases use the same unknown-identifier message and point at
 * the whole statement.
 */
using System.Collections.Generic;
using StParser;
using Jalmenex.STLanguage.SyntaxTree;
using StParser.Statements;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class IdentifierInvocationAnalyzer : IExpressionAnalizer
    {        
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            string variableName;
            var statement = node.InnerNode;
            if (statement is IdentifierInvocationStatement invocationStatement)
            {
                variableName = invocationStatement.Name;
            }
            else
            {
                yield break;
            }

            // The null-conditional turns an unknown variable into a null type name instead of
            // throwing.
            var typeName = environment.GetVariable(variableName)?.Type.Name;

            if (typeName == null)
            {
                yield return new ProgramError(node.InnerNode, string.Format(STLanguage.ProgramError_UnknownIdentifierInvocation, variableName), environment.SourceFileId);
                // Stopping here avoids looking up a template with a null name and keeps to one
                // error per statement.
                yield break;
            }
            // A known variable of a plain type such as INT has no template, so invoking it is
            // reported as well.
            var functionBlock = environment.GetFunctionBlockTemplate(typeName);
            if(functionBlock == null)
            {
                yield return new ProgramError(node.InnerNode, string.Format(STLanguage.ProgramError_UnknownIdentifierInvocation, variableName), environment.SourceFileId);
            }
        }
    }
}
