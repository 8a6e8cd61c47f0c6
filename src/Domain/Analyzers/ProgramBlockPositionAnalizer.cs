/*
 * Reports a program block statement unless it is the last child of a ProgramStatement node.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Expressions;
    using StParser.Statements;
    using StParser.Types;

    public class ProgramBlockPositionAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not ProgramBlockStatement)
                yield break;

            // A root node has no parent, so the null-conditional gives null and the error is
            // reported. The last child is compared with != against this node.
            if (node.Parent?.InnerNode is not ProgramStatement || node.Parent.Children.Last() != node)
            {
                yield return new ProgramError(node.InnerNode.GeneralErrorPosition, Jalmenex.STLanguage.Properties.Resources.ProgramError_BeginEndCanBeOnlyAtTheEndOfProgram, environment.SourceFileId);
            }
        }
    }
}
