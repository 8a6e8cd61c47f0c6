namespace Jalmenex.STLanguage.Application;

/// <summary>
/// Current time counted since 2000; src has no caller of it yet, so it declares no member.
/// </summary>
public interface IUnixDateTimeSince2000Provider
{
}
