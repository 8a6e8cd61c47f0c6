using Jalmenex.STLanguage.SyntaxTree;
using StParser;

namespace Jalmenex.STLanguage.Domain.Analyzers;

/// <summary>
/// One rule of the static analysis: the errors of a single node, checked in the environment of its
/// scope. StaticAnalyzer visits the children.
/// </summary>
public interface IExpressionAnalizer
{
    IEnumerable<ProgramError> Analize(SyntaxNode node, ProgramEnvironment environment);
}
