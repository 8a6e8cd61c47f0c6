namespace Jalmenex.STLanguage.Application;

/// <summary>
/// The stored compilation units; src has no caller of it, so it declares no member.
/// </summary>
public interface IUnitCollection
{
}
