namespace Jalmenex.STLanguage.Domain.Compilation.Operations;

/// <summary>
/// Parameter type of a variable descriptor; it fills the 3-bit Type field of VariableAttribute.
/// </summary>
public enum VariableParameterTypes
{
    Untyped = 0
}
