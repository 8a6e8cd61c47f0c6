/*
 * Reports function statements inside a program that share a name with another function of the same
 * program, comparing the pairs returned by SelectAllPairs.
 */
namespace Jalmenex.STLanguage.Domain.Analyzers
{
    using Jalmenex.STLanguage.SyntaxTree;
    using StParser;
    using StParser.Expressions;
    using StParser.Statements;
    using StParser.Types;

    public class ProgramNamesDuplicationAnalizer : IExpressionAnalizer
    {
        public IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment)
        {
            if (node.InnerNode is not ProgramStatement program)
                yield break;

            var programFunctions = program.Children.OfType<FunctionStatement>();

            // Names are compared with string ==, which is ordinal and case-sensitive, so names
            // differing only in case are not duplicates.
            var duplications = programFunctions.SelectAllPairs().Where(p => p.Item1.Name == p.Item2.Name);

            foreach (var duplication in duplications)
            {
                var errorMessage = string.Format(Jalmenex.STLanguage.Properties.Resources.ProgramError_FunctionIsAlreadyDeclared, duplication.Item1.Name);

                // The error is placed on the second function of the pair.
                yield return new ProgramError(duplication.Item2, errorMessage, environment.SourceFileId);
            }
        }
    }
}
