/*
 * For a function declaration, reports any variable declared twice across its local and input
 * sections, and any variable named like the function itself. All names are compared
 * case-insensitively.
 */
using System.Collections.Generic;
using System.Linq;
using StParser;
using StParser.Statements;
using Jalmenex.STLanguage.SyntaxTree;
using System;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class FunctionVariablesNamesDuplicationAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            string message;
            var statement = node.InnerNode;
            if (!(statement is FunctionStatement fs)) { yield break; }
            // Only the local and input sections are merged and flattened to single variables.
            // Output variables take no part in this check, unlike the function block analysis.
            VariableInDeclarationStatement[] allVars = fs.LocalVariables.Variables.Concat(fs.InputVariables.Variables).SelectMany(d => d.Variables).ToArray();
            // Each case-insensitive matching pair yields one error, placed at its second variable.
            var dublicates = allVars.SelectAllPairs().Where(p => p.Item1.Name.Equals(p.Item2.Name, StringComparison.OrdinalIgnoreCase));
            foreach (var pair in dublicates)
            {
                message = string.Format(STLanguage.ProgramError_VariableAlreadyDeclared, pair.Item2.Name);
                yield return new ProgramError(pair.Item2, message, environment.SourceFileId);
            }
            // For example, a function Add with an input named ADD is reported here.
            foreach (var variable in allVars.Where(v => v.Name.Equals(fs.Name, StringComparison.OrdinalIgnoreCase)))
            {
                yield return new ProgramError(variable.GeneralErrorPosition, STLanguage.ProgramError_CannotDeclareVariableWithFuncName, environment.SourceFileId);
            }
        }
    }
}
