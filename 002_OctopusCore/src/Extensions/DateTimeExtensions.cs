/*
 * Extension helpers for calendar weeks, display strings and time-zone shifts. Week numbers come
 * from one shared Gregorian calendar whose weeks start on Sunday, with week one being the week
 * that holds January 1. The formatting methods convert to the machine's local offset before
 * printing. The time-zone helpers resolve an identifier through TimeZoneConverter and then add or
 * subtract that zone's UTC offset.
 */
using System;
using System.Globalization;
using TimeZoneConverter;

namespace Octopus.Core.Extensions
{
    public static class DateTimeExtensions
    {
        static readonly GregorianCalendar Gc = new GregorianCalendar();

        /// <summary>
        /// Subtracts the week-of-year of the month's first day from the date's own week-of-year, so
        /// the first, possibly partial, week of the month is 1. Example: in 2023, 1 March falls in
        /// year week 9 and Wednesday 15 March falls in year week 11, so 11 - 9 + 1 = 3.
        /// </summary>
        public static int GetWeekOfMonth(this DateTime time)
        {
            var first = new DateTime(time.Year, time.Month, 1);
            return GetWeekOfYear(time) - GetWeekOfYear(first) + 1;
        }

        static int GetWeekOfYear(this DateTime time)
        {
            return Gc.GetWeekOfYear(time, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
        }

        /// <summary>
        /// A null value gives an empty string instead of throwing.
        /// </summary>
        public static string NormalFormatDateAndTimeWithTimeZone(this DateTimeOffset? dateAndTime)
        {
            if (dateAndTime.HasValue)
                return NormalFormatDateAndTimeWithTimeZone(dateAndTime.Value);
            return "";
        }

        /// <summary>
        /// The offset is shifted to the machine's local one first, so zzz prints the server offset.
        /// The day name, month name and AM/PM marker follow the current culture.
        /// </summary>
        public static string NormalFormatDateAndTimeWithTimeZone(this DateTimeOffset dateAndTime)
        {
            dateAndTime = dateAndTime.ToLocalTime();
            return dateAndTime.ToString("dddd, dd MMMM yyyy h:mm tt zzz");
        }

        public static string NormalFormatDateAndTimeWithSecondsWithTimeZone(this DateTimeOffset? dateAndTime)
        {
            if (dateAndTime.HasValue)
                return NormalFormatDateAndTimeWithSecondsWithTimeZone(dateAndTime.Value);
            return "";
        }

        public static string NormalFormatDateAndTimeWithSecondsWithTimeZone(this DateTimeOffset dateAndTime)
        {
            dateAndTime = dateAndTime.ToLocalTime();
            return dateAndTime.ToString("dddd, dd MMMM yyyy h:mm:ss tt zzz");
        }

        /// <summary>
        /// Reads the input as UTC and adds the zone's offset looked up at that value. Example:
        /// 12:00 with a zone at +10:00 gives 22:00. The result keeps the input's DateTimeKind.
        /// </summary>
        public static DateTime ConvertToTimeZone(this DateTime baseUtcDateTime, string timezoneId)
        {
            var tz = TZConvert.GetTimeZoneInfo(timezoneId);
            var offset = tz.GetUtcOffset(baseUtcDateTime);
            return baseUtcDateTime + offset;
        }

        /// <summary>
        /// Does the reverse of ConvertToTimeZone by subtracting the offset. Example: 22:00 in a
        /// +10:00 zone gives 12:00.
        /// </summary>
        public static DateTime ConvertFromTimeZoneToUtc(this DateTime baseUtcDateTime, string timezoneId)
        {
            var tz = TZConvert.GetTimeZoneInfo(timezoneId);
            var offset = tz.GetUtcOffset(baseUtcDateTime);
            return baseUtcDateTime - offset;
        }
    }
}
