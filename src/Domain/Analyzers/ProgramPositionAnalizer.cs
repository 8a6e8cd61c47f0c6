/*
 * Reports a ProgramStatement whose syntax node has a parent, so a program passes only as a root
 * node; the error goes at the program's general error position.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Statements;

    public class ProgramPositionAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not ProgramStatement program)
                yield break;

            if (node.Parent != null)
                yield return new ProgramError(program.GeneralErrorPosition, Jalmenex.STLanguage.Properties.Resources.ProgramError_ProgramCanBeDeclaredOnlyAtTopScope, environment.SourceFileId);
        }
    }
}
