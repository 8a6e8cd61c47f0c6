/*
 * Validates function block declarations outside system units. The name must be a valid identifier
 * without a prefix recognized by AnalizerHelper.HasPrefix, and the block may only be the root or
 * sit directly under a program. No variable may be declared twice or share the block's name, and
 * at least one output variable must exist. Errors are yielded lazily, in that order.
 */
using System.Collections.Generic;
using System.Linq;
using StParser;
using StParser.Statements;
using Jalmenex.STLanguage.SyntaxTree;

namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using STLanguage = Jalmenex.STLanguage.Properties.Resources;
    public class FunctionBlockAnalizer : IExpressionAnalizer
    {        
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            var statement = node.InnerNode;
            if (statement is FunctionBlockStatement fbs)
            {
                // System units skip every check below, including scope and variable checks.
                if(environment.IsSystemCurrentUnit == true)
                {
                    yield break;
                }

                var sourceFile = environment.SourceFileId;

                if (!AnalizerHelper.IsIdentifierValid(fbs.Name) || AnalizerHelper.HasPrefix(fbs.Name))
                {
                    yield return new ProgramError(fbs.NamePosition, STLanguage.ProgramError_FunctionBlockNameError, sourceFile);
                }
                // A null parent means the block is the root node, which is accepted. A block
                // nested in anything other than a program statement is reported.
                if (node.Parent != null && !(node.Parent.InnerNode is ProgramStatement))
                {
                    yield return new ProgramError(fbs.GeneralErrorPosition, STLanguage.ProgramError_FunctionBlockWrongScope, sourceFile);
                }

                foreach (var error in AnalizeVariableNames(fbs, sourceFile).Concat(AnalizeOutputVariableCount(fbs, sourceFile)))
                {
                    yield return error;
                }
            }
        }

        private static IEnumerable<ProgramError> AnalizeOutputVariableCount(FunctionBlockStatement fbs, string sourceFile)
        {
            // Only the number of output declaration lines is tested here. A block with inputs and
            // locals but no output section line is reported.
            if(fbs.OutputVariables.Variables.Count == 0)
            {
                yield return new ProgramError(fbs.GeneralErrorPosition, STLanguage.ProgramError_FunctionBlockOutputVariableCollectionIsEmpty, sourceFile);
            }
        }

        private static IEnumerable<ProgramError> AnalizeVariableNames(FunctionBlockStatement fbs, string sourcefile)
        {
            string message;
            // Local, input and output sections are merged. Each declaration line is flattened into
            // its single variables, so a name repeated across sections is found as well as one
            // repeated within a section.
            var allVars = fbs.LocalVariables.Variables.Concat(fbs.InputVariables.Variables).Concat(fbs.OutputVariables.Variables).SelectMany(item => item.Variables).ToArray();
            // Names compare case-insensitively, so Count and COUNT are duplicates. Each matching
            // pair yields one error, placed at its second variable.
            var dublicates = allVars.SelectAllPairs().Where(p => p.Item1.Name.Equals(p.Item2.Name, System.StringComparison.OrdinalIgnoreCase));
            foreach (var pair in dublicates)
            {
                message = string.Format(STLanguage.ProgramError_VariableAlreadyDeclared, pair.Item2.Name);
                yield return new ProgramError(pair.Item2, message, sourcefile);
            }
            // For example, a block named Counter with a local variable COUNTER is reported here.
            foreach (var variable in allVars.Where(v => v.Name.Equals(fbs.Name, System.StringComparison.OrdinalIgnoreCase)))
            {
                yield return new ProgramError(variable.GeneralErrorPosition, STLanguage.ProgramError_CannotDeclareVariableWithFunctionBlockName, sourcefile);
            }
        }
    }
}
