/*
 * Checks invocations of function block instances. The invoked name is looked up as a variable, and
 * its type name as a block template. An error is reported when more input or output arguments are
 * passed than the template declares, or when two input assignments target the same identifier.
 * Unknown variables or types yield nothing here.
 */
using System.Collections.Generic;
using System.Linq;

using StParser;
using Jalmenex.STLanguage.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using StParser.Statements;
using StParser.Assignment;
using StParser.Expressions;
using StParser.Types;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    internal class FunctionBlockArityAnalyzer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (!(statement is IdentifierInvocationStatement invocationStatement))
            {
                yield break;
            }

            var variable = environment.GetVariable(invocationStatement.Name);
            if (variable == null)
            {
                yield break;
            }

            var fb = environment.GetFunctionBlockTemplate(variable.Type.Name);
            if(fb == null)
            {
                yield break;
            }

            // Only an excess is reported; passing fewer arguments than declared is accepted. For
            // example, three inputs to a block with two inputs give the error.
            if(invocationStatement.InputArguments.Count > fb.InputVariables.Count || invocationStatement.OutputArguments.Count > fb.OutputVariables.Count)
            {
                yield return new ProgramError(invocationStatement, string.Format(STLanguage.ProgramError_FbInvocationBadArguments, fb.Name), environment.SourceFileId);
                
            }
            // The cast throws InvalidCastException for an assignment whose target is not an
            // IFunctionBlockAccessAssignmentTarget. Only the first group with more than one entry
            // is reported, at its last assignment, so several repeated targets still give a single
            // error.
            var argumentsWithSameTarget = invocationStatement.InputArguments.OfType<AssignmentStatement>().GroupBy(arg => ((IFunctionBlockAccessAssignmentTarget)arg.Target).Identifier)
                .FirstOrDefault(group => group.Count() > 1);
            if(argumentsWithSameTarget != null)
            {
                yield return new ProgramError(argumentsWithSameTarget.Last(), string.Format(STLanguage.ProgramError_FbInvocationBadArguments, fb.Name), environment.SourceFileId);
            }
        }
    }
}
