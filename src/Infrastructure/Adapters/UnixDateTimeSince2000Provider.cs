/*
 * Reads the current date and time from the injected provider and converts it with the shared
 * UnixDateTimeSince2000Converter instance into an unsigned 32-bit value.
 */
using Jalmenex.STLanguage.Application;
using StParser.Parsers;

namespace Jalmenex.STLanguage.Infrastructure.Adapters
{
    public class UnixDateTimeSince2000Provider : IUnixDateTimeSince2000Provider
    {
        private readonly IDateTimeProvider _dateTimeProvider;

        public UnixDateTimeSince2000Provider(IDateTimeProvider dateTimeProvider)
        {
            this._dateTimeProvider = dateTimeProvider;
        }

        public uint GetCurrentDateTimeAsUnixTimeSince2000()
        {
            var dateTime = this._dateTimeProvider.GetCurrentDateTime();
            return UnixDateTimeSince2000Converter.Instance.ConvertFrom(dateTime);
        }
    }
}
