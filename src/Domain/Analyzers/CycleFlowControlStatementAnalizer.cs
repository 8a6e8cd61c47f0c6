/*
 * Reports a cycle flow-control statement that is not placed inside a WHILE, REPEAT or FOR
 * statement. It finds the enclosing loop by walking up the syntax tree's parent links.
 */
using System.Collections.Generic;
using Jalmenex.STLanguage.Properties;
using Jalmenex.STLanguage.SyntaxTree;
using StParser;
using StParser.Statements;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    public class CycleFlowControlStatementAnalizer
        : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (!(node.InnerNode is CycleFlowControlStatement cycleFlowControlStatement))
            {
                yield break;
            }

            if (!IsInsideOfCycle(node))
            {
                yield return new ProgramError(cycleFlowControlStatement,
                                              Resources.ProgramError_ExitMustBeWithinCycle,
                                              environment.SourceFileId);
            }
        }


        /// <summary>
        /// Tests the node itself, then each ancestor up to the root, and returns false once a node
        /// without a parent is reached. The recursion depth equals the node's depth in the tree.
        /// </summary>
        internal static bool IsInsideOfCycle(Jalmenex.STLanguage.SyntaxTree.SyntaxNode node)
        {
            switch (node.InnerNode)
            {
                case WhileStatement _:
                case RepeatStatement _:
                case ForStatement _:
                    return true;
                default:
                    return node.Parent != null && IsInsideOfCycle(node.Parent);
            }
        }
    }
}
