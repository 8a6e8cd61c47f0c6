/*
 * Checks that a file's roots hold exactly one function, program or function block. A single such
 * root passes. No roots, or no such root, gives one error at a fixed position. Otherwise, every
 * other root that is a BaseStatement but not a documentation line gets an error.
 */
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using StParser;
    using StParser.Expressions;
    using StParser.Statements;

    internal static class SyntaxTreeRootNodesAnalyzer
    {
        public static IEnumerable<ProgramError> Analyze(IReadOnlyCollection<SyntaxNode> roots, string sourceFile)
        {

            SyntaxNode? validRootNode = roots.FirstOrDefault(n => IsValidRootNode(n.InnerNode));

            if (roots.Count == 1 && validRootNode is not null)
                yield break;

            if (roots.Count == 0 || validRootNode is null)
            {
                yield return new ProgramError(0, 1, 1, 1
                    , Properties.Resources.ProgramError_FileMustHaveAtleastOneFunction, sourceFile);
                yield break;
            }

            // Only the first valid root is exempt, so a second function root is reported as well.
            var nodes = roots.Except(validRootNode.ToEnumerable()).Select(n => n?.InnerNode).NotNull();
            var baseStatements = nodes.Where(item => item is not DocumentationLineStatement).OfType<BaseStatement>();
            
            foreach (var node in baseStatements)
                yield return new ProgramError(node.GeneralErrorPosition, Properties.Resources.ProgramError_FileCannotContainAnyOtherNodes, sourceFile);
        }


        private static bool IsValidRootNode(ISyntaxNode node)
        {
            return node is FunctionStatement or ProgramStatement or FunctionBlockStatement;
        }
    }
}
