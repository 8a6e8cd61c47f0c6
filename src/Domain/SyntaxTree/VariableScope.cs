namespace Jalmenex.STLanguage.Domain.SyntaxTree;

/// <summary>
/// Where a variable is declared: a public one is part of the signature (argument, result,
/// function block pin), a local one is not.
/// </summary>
public enum VariableScope
{
    Public,
    Local
}
