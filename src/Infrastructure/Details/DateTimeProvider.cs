using Jalmenex.STLanguage.Application;
using System;

namespace Jalmenex.STLanguage.Infrastructure.Details
{
    /// <summary>
    /// This is a infrastructure layer module which serves main application layer
    /// to provide actual time.
    /// </summary>
    public class DateTimeProvider : IDateTimeProvider
    {
        /// <inheritdoc/>
        public DateTime GetCurrentDateTime()
        {
            return DateTime.Now;
        }
    }
}
