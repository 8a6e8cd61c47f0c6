/*
 * AnalizeTree yields program errors for a tree; UpdateTree takes a tree and returns nothing.
 */
using Jalmenex.STLanguage.SyntaxTree;
using StParser;

namespace Jalmenex.STLanguage.Domain.Analyzers;

public interface IStaticAnalyzer
{
    IEnumerable<ProgramError> AnalizeTree(AbstractSyntaxTree ast);

    void UpdateTree(AbstractSyntaxTree ast);
}
