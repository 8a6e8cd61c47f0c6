/*
 * Reports a function declaration nested anywhere other than the root or directly inside a program
 * statement. The error points at the declaration's general error position.
 */
using System.Collections.Generic;
using StParser;
using StParser.Statements;
using Jalmenex.STLanguage.SyntaxTree;
using Jalmenex.STLanguage.Domain.SyntaxTree;
using Jalmenex.STLanguage.Domain.Compilation;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class FunctionPositionAnalizer : IExpressionAnalizer
    {        
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (!(statement is FunctionStatement fs)) { yield break; }

            // A null parent means the function is the root node, which is accepted. A function
            // placed inside a function block, for example, is reported.
            if (node.Parent != null && !(node.Parent.InnerNode is ProgramStatement))
            {
                yield return new ProgramError(fs.GeneralErrorPosition, STLanguage.ProgramError_FunctionWrongScope, environment.SourceFileId);
            }
        }
    }
}
