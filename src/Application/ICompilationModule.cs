namespace Jalmenex.STLanguage.Application;

/// <summary>
/// The editor's entry to the library; src has no caller of it, so it declares no member.
/// </summary>
public interface ICompilationModule
{
}
