/*
 * Checks that the value in an assignment statement has a type that fits its target, and yields
 * errors lazily as the caller enumerates them. Analize sends each assignment down one of two
 * paths. One path handles targets that reach a member of a function block instance: it resolves
 * the instance variable, its block template and the named input variable. The other path resolves
 * the declared variable directly. Both paths read the expression's type from a child syntax node
 * and pass it to a shared comparison, which works out the effective target type from the kind of
 * target.
 */
using DomainTemplates;
using Jalmenex.STLanguage.Domain.Compilation;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Assignment;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class VariableAssignmentTypeAnalyzer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            // Nodes that are not assignments give no errors, so this analyzer can be run over
            // every node in the tree.
            if (node.InnerNode is not AssignmentStatement assignment) return Enumerable.Empty<ProgramError>();
            if (assignment.Target is IFunctionBlockAccessAssignmentTarget assignmentTarget) return AnalyzeByFunctionBlockInvocation(node, environment, assignmentTarget);
            return AnalyzeByDefault(node, environment, assignment);
        }

        private static IEnumerable<ProgramError> AnalyzeByFunctionBlockInvocation(SyntaxNode node, ProgramEnvironment environment, IFunctionBlockAccessAssignmentTarget assignmentTarget)
        {
            // Analize already checked this; the repeat only recovers the typed statement. Because
            // this is an iterator, nothing here runs, and nothing throws, until the result is
            // enumerated.
            if (node.InnerNode is not AssignmentStatement assignment) throw new InvalidOperationException();
            // The lookup uses the instance name before the dot, not the member name after it.
            var variable = environment.GetVariable(assignmentTarget.IdentifierNameBeforeDot);
            if (variable == null)
            {
                yield return new ProgramError(node.InnerNode, string.Format(Resources.ProgramError_FunctionInvocationError, assignmentTarget.IdentifierNameBeforeDot), environment.SourceFileId);
                yield break;
            }
            if (variable is not VariableAsFunctionBlockInstance fbVariable)
            {
                yield return new ProgramError(node.InnerNode, Resources.ProgramError_BitAccesssMustBeIntInRange, environment.SourceFileId);
                yield break;
            }
            // A block instance whose type has no name is treated as a broken invariant rather than
            // a program error.
            var fbTypeName = fbVariable.Type.Name ?? throw new InvalidOperationException();
            var fbTemplate = environment.GetFunctionBlockTemplate(fbTypeName);
            // The member is matched only against the template's input variables, ignoring case. An
            // unknown template also gives null here and is reported below. SingleOrDefault throws
            // if two inputs differ only in case.
            var fbTemplateVariable = fbTemplate?.InputVariables.SingleOrDefault(v => string.Equals(v.Name, assignmentTarget.Identifier, StringComparison.OrdinalIgnoreCase));
            if (fbTemplateVariable == null)
            {
                yield return new ProgramError(node.InnerNode, string.Format(Resources.ProgramError_FbInvocationBadArguments, fbTypeName), environment.SourceFileId);
                yield break;
            }
            // The expression's type comes from the child node that wraps assignment.Expression, so
            // children must already carry their types.
            var expressionType = AnalizerHelper.SelectByInner(node.Children, assignment.Expression).Type;
            // Errors on this path point at the whole statement, while the default path uses
            // GeneralErrorPosition.
            foreach (var error in AnalyzeExpressionByType(assignmentTarget, fbTemplateVariable, expressionType, node.InnerNode, environment.SourceFileId, environment))
            {
                yield return error;
            }
        }

        private static IEnumerable<ProgramError> AnalyzeByDefault(SyntaxNode node, ProgramEnvironment environment, AssignmentStatement assignment)
        {
            // For bit and array targets, Identifier names the underlying variable, whose type
            // TypeFromTarget narrows later.
            var variable = environment.GetVariable(assignment.Target.Identifier);
            if (assignment.Expression is InvalidExpression)
            {
                // expression errors are not our business
            }
            else if (variable != null)
            {
                var expressionType = AnalizerHelper.SelectByInner(node.Children, assignment.Expression).Type;
                foreach (var error in AnalyzeExpressionByType(assignment.Target, variable, expressionType, assignment.GeneralErrorPosition, environment.SourceFileId, environment))
                {
                    yield return error;
                }
            }
            else
            {
                var messageText = string.Format(Resources.ProgramError_VariableIsNotDeclared, assignment.Target.Identifier);
                // An undeclared target is reported only when the expression itself is valid.
                yield return new ProgramError(assignment, messageText, environment.SourceFileId);
            }
        }

        private static IEnumerable<ProgramError> AnalyzeExpressionByType(IAssignmentTarget assignmentTarget, IVariable variable, StType expressionType, ICodeElement errorPosition, string sourceFileId, ProgramEnvironment environment)
        {
            var targetType = TypeFromTarget(assignmentTarget, variable);
            // A target whose type names a function block template is always rejected, whatever the
            // expression type, so whole block instances cannot be assigned.
            var isFbInstance = environment.GetFunctionBlockTemplate(targetType.Name) != null;
            if (isFbInstance)
            {
                yield return new ProgramError(errorPosition, string.Format(Resources.ProgramError_CannotAssignExpressionOfTargetType, expressionType, targetType), sourceFileId);
                yield break;
            }
            // Equivalent types end the check with no error.
            if (targetType.AreEquivalent(expressionType)) yield break;
            var messageText = string.Format(Resources.ProgramError_CannotAssignExpressionOfTargetType, expressionType, targetType);
            yield return new ProgramError(errorPosition, messageText, sourceFileId);
        }

        private static StType TypeFromTarget(IAssignmentTarget target, IVariable variable)
        {
            var variableType = variable.Type;
            // Example: a bit target such as x.3 gives Bool even though x is Int. The target a[i]
            // on an ARRAY OF INT gives INT. If the variable is not an ArrayType, the full variable
            // type is used.
            return
                target is BitAssignmentTarget ? StType.Bool :
                target is ArrayAssignmentTarget && variableType is ArrayType arr1 ? arr1.ElementType :
                target is IdentifierArrayVariableAccessByDotAssignmentTarget && variableType is ArrayType arr2 ? arr2.ElementType :
                variable.Type;
        }
    }
}
