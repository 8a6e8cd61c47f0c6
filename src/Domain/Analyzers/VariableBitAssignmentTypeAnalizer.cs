/*
 * Checks bit-access assignments: the variable must be declared as Int and the bit index must not
 * exceed 31. The two checks are independent, so one statement can yield two errors.
 */
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class VariableBitAssignmentTypeAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var innerNode = node.InnerNode;
            if (innerNode is not AssignmentStatement assignment) yield break;
            // Plain, array and member targets yield nothing here.
            if (assignment.Target is not StParser.Assignment.BitAssignmentTarget bitAssignment) yield break;
            var variable = environment.GetVariable(assignment.Target.Identifier);
            // Undeclared variables skip this check silently. Example: assigning a bit of a REAL
            // variable reports an error.
            if (variable != null && variable.Type != StType.Int)
            {
                var messageText = string.Format(Resources.ProgramError_CannotUseBitAssignmentToVariableOfType, variable.Type);
                yield return new ProgramError(assignment.GeneralErrorPosition, messageText, environment.SourceFileId);
            }
            // Index 31 passes and 32 fails. This check runs even when the variable is missing or
            // has the wrong type.
            if (bitAssignment.InvocationExpression.Value > 31)
            {
                yield return new ProgramError(assignment.GeneralErrorPosition, Resources.ProgramError_BitAccesssMustBeIntInRange, environment.SourceFileId);
            }
        }
    }
}
