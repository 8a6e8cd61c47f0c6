/*
 * Checks the types used by a FOR statement and ignores every other node kind. The counter must be
 * a declared variable of type Int, the limit must be equivalent to Int, and the iterator, when
 * present, must be equivalent to Int.
 */
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Expressions;
using StParser.Statements;
using StParser.Types;
using System.Collections.Generic;

namespace Jalmenex.STLanguage.Domain.Analyzers;

public class ForDoAnalizer : IExpressionAnalizer
{
    public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
    {
        var child = node.InnerNode;

        if (!(child is ForStatement forStatement))
        {
            yield break;
        }

        var counter = forStatement.CounterVariable;
        // The counter is compared to Int with !=, so it must be exactly Int, whereas the limit and
        // the iterator only need equivalence.
        var counterVariable = environment.GetVariable(counter.Target.Identifier);
        if (counterVariable == null)
        {
            string message = string.Format(Resources.ProgramError_VariableIsNotDeclared, counter.Target.Identifier);
            yield return new ProgramError(counter, message, environment.SourceFileId);
        }
        else if (counterVariable.Type != StParser.Types.StType.Int)
        {
            yield return new ProgramError(counter, Resources.ProgramError_CounterMustBeOfTypeInt, environment.SourceFileId);
        }

        // The limit node is found among the children by its inner expression. Its Type is read but
        // not computed here, so it must already have been set by expression analysis.
        var limitNode = AnalizerHelper.SelectByInner(node.Children, forStatement.Limit);
        if (!StType.Int.AreEquivalent(limitNode.Type))
        {
            yield return new ProgramError(limitNode.InnerNode, Resources.ProgramError_LimitMustBeOfTypeInt, environment.SourceFileId);
        }

        if (forStatement.Iterator != null && !StType.Int.AreEquivalent(forStatement.Iterator.Type))
        {
            yield return new ProgramError(forStatement.Iterator, Resources.ProgramError_IteratorMustBeOfTypeUdint, environment.SourceFileId);
        }
    }
}
