using StParser.Expressions;

namespace Jalmenex.STLanguage.Domain.SyntaxTree;

/// <summary>
/// A variable that may carry an initialiser; DefaultValue is null when it has none.
/// </summary>
public interface IVariableWithDefaultValue : IVariable
{
    IExpression DefaultValue { get; }
}
