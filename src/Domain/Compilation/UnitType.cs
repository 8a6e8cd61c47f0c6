namespace Jalmenex.STLanguage.Domain.Compilation;

/// <summary>
/// Kind of a compilation unit.
/// </summary>
public enum UnitType
{
    Function,
    FunctionBlock
}
