/*
 * Supplies the current date and time through the single method GetCurrentDateTime.
 */
namespace Jalmenex.STLanguage.Application;

public interface IDateTimeProvider
{
    DateTime GetCurrentDateTime();
}
