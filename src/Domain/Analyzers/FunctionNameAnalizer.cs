/*
 * Reports a function declaration whose name is not a valid identifier or carries a prefix
 * recognized by AnalizerHelper.HasPrefix. The error is placed at the name's position. Functions in
 * system units and all nodes other than function statements are skipped.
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
    public class FunctionNameAnalizer : IExpressionAnalizer
    {      
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            // The else branch exits, so fs is assigned on every path that reaches the name check.
            // That check runs only for function statements outside system units.
            if (statement is FunctionStatement fs)
            {
                if(environment.IsSystemCurrentUnit == true)
                {
                    yield break;
                }
            }
            else
            {
                yield break;
            }

            if (!AnalizerHelper.IsIdentifierValid(fs.Name) || AnalizerHelper.HasPrefix(fs.Name))
            {
                yield return new ProgramError(fs.NamePosition, STLanguage.ProgramError_FunctionNameError, environment.SourceFileId);
            }
        }
    }
}
