/*
 * Infers an StType for each expression node of the syntax tree and reports type errors along the
 * way. Analize dispatches on the parsed expression held in node.InnerNode. Composite handlers
 * recurse into node.Children through Analize or AnalizeChildren, then read the child types those
 * calls wrote and set node.Type. Every handler is a lazy iterator, so a node's Type is only
 * written once its error sequence has been enumerated to the end; a caller that stops early or
 * never enumerates leaves types unset. Names are resolved through ProgramEnvironment, which
 * supplies variables, functions, constants and function block templates.
 */
using DomainTemplates;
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
using Variable = Jalmenex.STLanguage.Domain.SyntaxTree.Variable;

namespace Jalmenex.STLanguage.Domain.Analyzers;

public class ExpressionTypeAnalizer : IExpressionAnalizer
{
    public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
    {
        // Case order matters here. ComparsionBinaryExpression is also a BinaryExpression, since it
        // is passed to AnalizeBinaryExpression, so it must be matched first; otherwise comparisons
        // would end up with the operand type instead of Bool.
        switch (node.InnerNode)
        {
            // Integer literals are typed AnyNumber, not Int. The Int checks elsewhere use
            // AreEquivalent, so such literals are judged by equivalence rather than by identity.
            case IntegerExpression:
                return AnalizeLiteralNode(node, StType.AnyNumber);

            case FloatExpression:
                return AnalizeLiteralNode(node, StType.Real);

            case BooleanExpression:
                return AnalizeLiteralNode(node, StType.Bool);

            case VariableExpression variableExpression:
                return AnalyzeVariableExpression(node, variableExpression, environment);

            case IdentifierVariableAccessByDotExpression identifierAccessExpression:
                return AnalyzeFbOutVariableAccess(node, identifierAccessExpression, environment);

            case IdentifierArrayVariableAccessByDotExpression identifierArrayAccessExpression:
                return AnalyzeFbOutArrayVariableAccess(node, identifierArrayAccessExpression, environment);

            case FunctionInvocationExpression funcExpr:
                return AnalizeFunctionExpression(node, funcExpr, environment);

            case ComparsionBinaryExpression comparsionBinary:
                return AnalizeComparsionBinaryExpression(node, comparsionBinary, environment);

            case BinaryExpression binary:
                return AnalizeBinaryExpression(node, binary, environment);

            case NegationExpression:
                return AnalizeNegationExpression(node, environment);

            case NotExpression:
                return AnalizeNotExpression(node, environment);

            case GroupingExpression:
                return AnalizeGroupingExpression(node, environment);

            case ArrayIndexInvocationExpression arrayIndexInvocation:
                return AnalizeArrayIndexInvocationExpression(node, arrayIndexInvocation, environment);

            case BitAccessExpression bitAccessExpression:
                return AnalizeBitAccessExpression(node, bitAccessExpression, environment);

            case TimeValueExpression:
                return AnalizeLiteralNode(node, StType.Time);

            case DateTimeValueExpression:
                return AnalizeLiteralNode(node, StType.DateTimeSince2000);

            case SystemConstantExpression systemConstantExpression:
                return AnalyzeSystemConstantNode(node, systemConstantExpression, environment);

            // Unhandled node kinds produce no errors and keep whatever Type they already had.
            default:
                return Enumerable.Empty<ProgramError>();
        }
    }

    /// <summary>
    /// Types a bit access as Bool after checking its target, the first child. The target must be a
    /// plain variable of type exactly Int, and the bit number must not exceed 31.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeBitAccessExpression(SyntaxNode node, BitAccessExpression ba, ProgramEnvironment environment)
    {
        SyntaxNode bitExpressionTarget = node.Children[0];
        
        if (!(bitExpressionTarget.InnerNode is VariableExpression))
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_BitAccessCanBeAppliedOnlyToAVariable, environment.SourceFileId);
        }

        // The target is analyzed even when it is not a variable. This reports its own errors and
        // sets its Type before the Int test below reads it.
        var innerVariableExpressionErrors = Analize(bitExpressionTarget, environment);
        foreach (var analizeError in innerVariableExpressionErrors)
        {
            yield return analizeError;
        }

        if (bitExpressionTarget.Type != StType.Int)
        {
            yield return new ProgramError(node.InnerNode, string.Format(Resources.ProgramError_CannotUseBitAssignmentToVariableOfType, bitExpressionTarget.Type), environment.SourceFileId);
        }

        // Accepted bit numbers run up to 31. For example, 31 passes and 32 is reported; the node
        // still becomes Bool either way.
        if(ba.Bit.Value > 31)
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_BitAccesssMustBeIntInRange, environment.SourceFileId);
        }

        node.Type = StType.Bool;
    }

    /// <summary>
    /// Children are analyzed first. The first child is left out of the index check, and every later
    /// child must be equivalent to Int.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeArrayIndexInvocationExpression(SyntaxNode node, ArrayIndexInvocationExpression ai, ProgramEnvironment environment)
    {
        var childErrors = AnalizeChildren(node, environment);
        foreach (var childError in childErrors)
        {
            yield return childError;
        }

        foreach (SyntaxNode child in node.Children.Skip(1).Where(c => !StType.Int.AreEquivalent(c.Type)))
        {
            yield return new ProgramError(child.InnerNode, Resources.ProgramError_ArrayIndexMustBeInt, environment.SourceFileId);
        }

        // The array itself is looked up by name. An unknown name, or one whose type is not an
        // ArrayType, ends analysis with the not-declared message and leaves node.Type unset.
        var variable = environment.GetVariable(ai.VariableName);

        if (variable == null)
        {
            string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, ai.VariableName);
            yield return new ProgramError(node.InnerNode, message, environment.SourceFileId);
            yield break;
        }

        ArrayType arrayType = variable.Type as ArrayType;
        if (arrayType == null)
        {
            string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, ai.VariableName);
            yield return new ProgramError(node.InnerNode, message, environment.SourceFileId);
            yield break;
        }

        // The element type is assigned before the range check, so an out-of-range index still
        // leaves the node typed.
        node.Type = arrayType.ElementType;

        // Only a literal integer first index is range-checked, and only against the first declared
        // range. With a range of 1 to 10, an index of 0 yields an error naming "1-10", while a
        // variable index or 5 passes.
        var firstExpression = ai.InvocationExpressions.FirstOrDefault() as IntegerExpression;
        if(firstExpression == null || arrayType.Ranges.Count <= 0)
        {
            yield break;
        }

        if(firstExpression.Value >= arrayType.Ranges[0].Start 
            && firstExpression.Value <= arrayType.Ranges[0].End)
        {
            yield break;
        }

        var error = string.Format(Resources.ProgramError_ArrayInvocationMustBeWithinRange, $"{arrayType.Ranges[0].Start}-{arrayType.Ranges[0].End}");
        yield return new ProgramError(firstExpression, error  , environment.SourceFileId);
    }

    /// <summary>
    /// Parentheses are transparent: the grouped child's type is copied unchanged.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeGroupingExpression(SyntaxNode node, ProgramEnvironment environment)
    {
        var child = node.Children[0];

        var errors = Analize(child, environment);
        foreach (var error in errors)
        {
            yield return error;
        }

        node.Type = child.Type;
    }

    /// <summary>
    /// Logical NOT requires a child of type exactly Bool. The result is Bool even when that check
    /// fails.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeNotExpression(SyntaxNode node, ProgramEnvironment environment)
    {
        var child = node.Children[0];

        var errors = Analize(child, environment);
        foreach (var error in errors)
        {
            yield return error;
        }

        if (child.Type != StType.Bool)
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_CanNegateOnlyBoolExpression, environment.SourceFileId);
        }

        node.Type = StType.Bool;
    }

    /// <summary>
    /// Arithmetic negation accepts any child equivalent to AnyNumber and keeps the child's type.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeNegationExpression(SyntaxNode node, ProgramEnvironment environment)
    {
        var child = node.Children[0];

        var errors = Analize(child, environment);
        foreach (var error in errors)
        {
            yield return error;
        }

        if (!child.Type.AreEquivalent(StType.AnyNumber))
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_CanNegateOnlyIntAndRealTypes, environment.SourceFileId);
        }

        // Negation applied directly to an integer literal is also reported. A float literal or a
        // variable operand does not trigger this error.
        if(child.InnerNode is IntegerExpression)
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_CanBeOnlyPositiveNumber, environment.SourceFileId);
        }

        node.Type = child.Type;
    }

    /// <summary>
    /// Comparisons reuse every binary check, including the SupportedTypes test against the
    /// operand-derived type. They then override the result type with Bool.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeComparsionBinaryExpression(SyntaxNode node, ComparsionBinaryExpression b, ProgramEnvironment environment)
    {
        var errors = AnalizeBinaryExpression(node, b, environment);
        foreach (var error in errors)
        {
            yield return error;
        }

        node.Type = StType.Bool;
    }

    /// <summary>
    /// Reads the first two children as the left and right operands, after all children have been
    /// analyzed and typed.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeBinaryExpression(SyntaxNode node, BinaryExpression b, ProgramEnvironment environment)
    {
        var childErrors = AnalizeChildren(node, environment);
        foreach (var error in childErrors)
        {
            yield return error;
        }

        // If any operand's type is still Undefined, the remaining checks are skipped. No mismatch
        // or unsupported-type error is added, and node.Type keeps its previous value.
        if (node.Children.Any(c => c.Type == StType.Undefined))
        {
            yield break;
        }

        StType leftType = node.Children[0].Type;
        StType rightType = node.Children[1].Type;

        // Equivalence is tested in both directions, so the pair is accepted when AreEquivalent
        // matches either way round.
        if (!leftType.AreEquivalent(rightType) && !rightType.AreEquivalent(leftType))
        {
            yield return new ProgramError(node.InnerNode, Resources.ProgramError_TypesDoNotMatch, environment.SourceFileId);
        }

        // Modulo always yields Int and power always yields Real, whatever the operands. Otherwise
        // the result is the right type when the left is its base type, and the left type in every
        // other case.
        node.Type = b is ModuloExpression ? StType.Int :
            b is PowerOfExpression ? StType.Real :
            leftType.IsBaseTypeOf(rightType) ? rightType : leftType;

        // The chosen result type must be equivalent to one of the operator's SupportedTypes. A
        // type mismatch reported above does not prevent this check.
        if (!b.SupportedTypes.Any(s => node.Type.AreEquivalent(s)))
        {
            string message = string.Format(Resources.ProgramError_ExpressionDoesNotSupportNodeOfType, b, node.Type);
            yield return new ProgramError(node.InnerNode, message, environment.SourceFileId);
        }
    }

    /// <summary>
    /// A function call takes the function's declared return type. The arguments (the children) are
    /// analyzed only when that type is defined.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeFunctionExpression(SyntaxNode node, FunctionInvocationExpression f, ProgramEnvironment environment)
    {
        IFunction function = environment.GetFunction(f.Name);

        node.Type = function?.Type ?? StType.Undefined;

        if (node.Type != StType.Undefined)
        {            
            var childErrors = AnalizeChildren(node, environment);
            foreach (var error in childErrors)
            {
                yield return error;
            }

            yield break;
        }

        // An unknown function name is reported. A known function whose type is Undefined produces
        // no error, and its arguments are not analyzed.
        if (function == null)
        {
            string message = string.Format(Resources.ProgramError_FunctionIsNotDeclared, f.Name);
            yield return new ProgramError(f, message, environment.SourceFileId);
            yield break;
        }
    }

    /// <summary>
    /// Resolution goes through GetVariable, which looks inside function block templates when the
    /// expression sits within a function block statement.
    /// </summary>
    private static IEnumerable<ProgramError> AnalyzeVariableExpression(SyntaxNode node, VariableExpression v, ProgramEnvironment environment)
    {
        var variable = GetVariable(node, v, environment);
        
        if (variable != null)
        {
            node.Type = variable.Type;
            yield break;
        }

        string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, v.Name);
        yield return new ProgramError(v, message, environment.SourceFileId);
    }

    /// <summary>
    /// We must check if the variable is, for example, instance3.out1, if the instance3 is an instance of a function block or
    /// it's instance3.in1, if the instance3 is an instance of a function block.
    /// </summary>
    private static Variable? GetVariable(SyntaxNode node, VariableExpression v, ProgramEnvironment environment)
    {
        // Outside any FunctionBlockStatement ancestor, the name is resolved by an ordinary
        // variable lookup.
        if (node.FindInParents<FunctionBlockStatement>() == null)
        {
            return environment.GetVariable(v.Name);
        }
        else
        {
            // When the expression is the lone expression of a function block access assignment
            // target, the name is resolved against the instance's template inputs. The chain is:
            // instance variable, then its type name, then the template, then a case-insensitive
            // input match. Single() requires the target to hold exactly one expression, otherwise
            // it throws.
            if (node.Parent?.InnerNode is AssignmentStatement assignment)
            {
                if (assignment.Target is IFunctionBlockAccessAssignmentTarget fbAssignmentTarget &&
                    fbAssignmentTarget.Expressions.Single().Equals(v))
                {
                    string? templateName = environment.GetVariable(fbAssignmentTarget.IdentifierNameBeforeDot)?.Type.Name;
                    
                    if (templateName == null)
                    {
                        return null;
                    }

                    var templateFb = environment.GetFunctionBlockTemplate(templateName);
                    if (templateFb == null)
                    {
                        return null;
                    }

                    return templateFb.InputVariables.FirstOrDefault(item => item.Name.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
                }
            }

            if (node.FindInParents<FunctionBlockStatement>() != null)
            {
                // When the expression is the variable part of an array access after a dot, the
                // name is matched against the template's output variables instead.
                if (node.Parent?.InnerNode is IdentifierArrayVariableAccessByDotExpression identifierArrayAccessExpression)
                {
                    string? templateName = environment.GetVariable(identifierArrayAccessExpression.IdentifierNameBeforeDot)?.Type.Name;

                    if (templateName == null)
                    {
                        return null;
                    }

                    var templateFb = environment.GetFunctionBlockTemplate(templateName);
                    if (templateFb == null)
                    {
                        return null;
                    }

                    return templateFb.OutputVariables.FirstOrDefault(item => item.Name.Equals(v.Name, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Any other position inside a function block statement falls back to the ordinary
            // lookup. A null from any branch surfaces in the caller as a not-declared error.
            return environment.GetVariable(v.Name);
        }
    }

    /// <summary>
    /// Types an access to an instance's output from the output variable declared in the instance's
    /// function block template. Each failed lookup step reports its own error and leaves node.Type
    /// unset.
    /// </summary>
    private static IEnumerable<ProgramError> AnalyzeFbOutVariableAccess(SyntaxNode node, IdentifierVariableAccessByDotExpression v, ProgramEnvironment environment)
    {
        var fbIdentifierName = v.IdentifierNameBeforeDot;

        var fbTypeName = environment.GetVariable(fbIdentifierName)?.Type.Name;
        if(fbTypeName == null)
        {
            string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, v.IdentifierNameBeforeDot);
            yield return new ProgramError(v, message, environment.SourceFileId);
            yield break;
        }

        var fbTemplate = environment.GetFunctionBlockTemplate(fbTypeName);            
        if(fbTemplate == null)
        {
            yield return new ProgramError(v, string.Format(Resources.ProgramError_UnknownIdentifierInvocation, v.IdentifierNameBeforeDot), environment.SourceFileId);
            yield break;
        }

        // Output names match case-insensitively. SingleOrDefault throws if the template has more
        // than one output matching the name.
        var outVariable = fbTemplate.OutputVariables.SingleOrDefault(fbv => string.Equals(fbv.Name, v.VariableName, StringComparison.OrdinalIgnoreCase));

        if(outVariable == null)
        {
            yield return new ProgramError(v, string.Format(Resources.ProgramError_FbInvocationBadArguments, fbTemplate.Name), environment.SourceFileId);
            yield break;
        }

        node.Type = outVariable.Type;
    }



    /// <summary>
    /// Array counterpart of AnalyzeFbOutVariableAccess. Children are analyzed first so index types
    /// are known; then the output must exist and be an ArrayType.
    /// </summary>
    private IEnumerable<ProgramError> AnalyzeFbOutArrayVariableAccess(SyntaxNode node, IdentifierArrayVariableAccessByDotExpression expression, ProgramEnvironment environment)
    {
        var childErrors = AnalizeChildren(node, environment);
        foreach (var childError in childErrors)
        {
            yield return childError;
        }

        var fbIdentifierName = expression.IdentifierNameBeforeDot;

        var fbTypeName = environment.GetVariable(fbIdentifierName)?.Type.Name;
        if (fbTypeName == null)
        {
            yield return new ProgramError(expression, string.Format(Resources.ProgramError_VariableIsNotDeclared, expression.IdentifierNameBeforeDot), environment.SourceFileId);
            yield break;
        }

        var fbTemplate = environment.GetFunctionBlockTemplate(fbTypeName);
        if (fbTemplate == null)
        {
            yield return new ProgramError(expression, string.Format(Resources.ProgramError_UnknownIdentifierInvocation, expression.IdentifierNameBeforeDot), environment.SourceFileId);
            yield break;
        }

        var outVariable = fbTemplate.OutputVariables.SingleOrDefault(fbv => string.Equals(fbv.Name, expression.Variable.Name, StringComparison.OrdinalIgnoreCase));
        if (outVariable == null || !(outVariable.Type is ArrayType arrayType))
        {
            yield return new ProgramError(expression, string.Format(Resources.ProgramError_FbInvocationBadArguments, fbTemplate.Name), environment.SourceFileId);
            yield break;
        }

        // Unlike the plain array case, analysis stops at the first non-Int index. Only that index
        // is reported, and node.Type is left unset.
        foreach (SyntaxNode child in node.Children.Skip(1).Where(c => !StType.Int.AreEquivalent(c.Type)))
        {
            yield return new ProgramError(child.InnerNode, Resources.ProgramError_ArrayIndexMustBeInt, environment.SourceFileId);
            yield break;
        }

        // With no index expressions, the node's Type is not assigned.
        var invocation = expression.InvocationExpressions.FirstOrDefault();

        if (invocation == null)
        {
            yield break;
        }

        node.Type = arrayType.ElementType;

        // The range check mirrors AnalizeArrayIndexInvocationExpression: only a literal first
        // index is tested, and only against the first range.
        var firstExpression = invocation as IntegerExpression;
        if (firstExpression == null || arrayType.Ranges.Count <= 0)
        {
            yield break;
        }

        if (firstExpression.Value >= arrayType.Ranges[0].Start
            && firstExpression.Value <= arrayType.Ranges[0].End)
        {
            yield break;
        }

        var error = string.Format(Resources.ProgramError_ArrayInvocationMustBeWithinRange, $"{arrayType.Ranges[0].Start}-{arrayType.Ranges[0].End}");
        yield return new ProgramError(firstExpression, error, environment.SourceFileId);        
    }

    /// <summary>
    /// Literals only set a fixed type. Because this is an iterator, even that assignment happens
    /// only when the empty sequence is enumerated.
    /// </summary>
    private static IEnumerable<ProgramError> AnalizeLiteralNode(SyntaxNode node, StType type)
    {
        node.Type = type;
        yield break;
    }

    /// <summary>
    /// System constants are looked up by full name, but the not-declared message names only the
    /// namespace part.
    /// </summary>
    private static IEnumerable<ProgramError> AnalyzeSystemConstantNode(SyntaxNode node, SystemConstantExpression expression, ProgramEnvironment environment)
    { 
        var constant = environment.GetConstant(expression.ConstantFullName);

        if(constant == null)
        {
            string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, expression.NameSpace);
            yield return new ProgramError(expression, message, environment.SourceFileId);
            yield break;
        }

        node.Type = constant.Type;
    }

    /// <summary>
    /// Children are analyzed in order, and each child's Type is set once its errors have been
    /// drained. This is what lets callers read child types after the loop completes.
    /// </summary>
    private IEnumerable<ProgramError> AnalizeChildren(SyntaxNode node, ProgramEnvironment environment)
    {
        foreach (var child in node.Children)
        {
            var errors = Analize(child, environment);
            foreach (var error in errors)
            {
                yield return error;
            }
        }
    }
}
