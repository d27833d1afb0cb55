/*
 * Converts between NodaTime LocalDate and yyyy-MM-dd text using the invariant culture. Also reads
 * today's UTC date from the system clock or an injected clock, and counts whole days between two
 * dates.
 */
using System;
using System.Globalization;
using Nevermore;
using NodaTime;
using NodaTime.Text;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Extensions
{
    public static class NodaLocalDateExtensions
    {
        static readonly LocalDatePattern LicenceDateParser = LocalDatePattern.CreateWithInvariantCulture("yyyy-MM-dd");
        
        public static string ToShortFormat(this LocalDate date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Truncates the current UTC instant to its date, so just after midnight UTC this returns
        /// the new day whatever the server's local zone.
        /// </summary>
        public static LocalDate NowUtcLocalDate()
        {
            return LocalDate.FromDateTime(DateTimeOffset.UtcNow.Date);
        }

        public static LocalDate NowUtcLocalDate(this IClock clock)
        {
            return LocalDate.FromDateTime(clock.GetUtcTime().Date);
        }

        /// <summary>
        /// Reading Value throws if the text does not match yyyy-MM-dd, so bad input fails instead
        /// of giving a default date.
        /// </summary>
        public static LocalDate FromShortFormat(string shortDate)
        {
            return LicenceDateParser.Parse(shortDate).Value;
        }

        /// <summary>
        /// The result is negative when laterDate falls before earlierDate. Example: 2024-01-30 to
        /// 2024-02-02 gives 3.
        /// </summary>
        public static int DaysUntil(this LocalDate earlierDate, LocalDate laterDate)
        {
            return Period.Between(earlierDate, laterDate, PeriodUnits.Days).Days;
        }
    }
}
