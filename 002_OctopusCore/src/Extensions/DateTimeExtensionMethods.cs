/*
 * Calendar and time-zone helpers for DateTime and DateTimeOffset: week and month boundaries,
 * week-of-month numbering, display strings, shifting values between UTC and a named zone, tolerant
 * timestamp comparison, and mapping between IANA and Windows zone ids. All week logic treats
 * Sunday as the first day, both through the numeric DayOfWeek value (Sunday is 0) and through the
 * shared GregorianCalendar. Zone lookups go through TimeZoneConverter and NodaTime's TZDB
 * provider; the strict variants throw where the lenient ones return null.
 */
using System;
using System.Globalization;
using NodaTime;
using TimeZoneConverter;

namespace Octopus.Core.Extensions
{
    public static class DateTimeExtensionMethods
    {
        /// <summary>
        /// A single shared calendar supplies month lengths and week numbers.
        /// </summary>
        static readonly GregorianCalendar Gc = new();

        public static DateTime GetStartOfWeek(this DateTime time)
        {
            // Steps back DayOfWeek days and keeps the time of day, so Wednesday 10:00 (value 3)
            // gives the previous Sunday at 10:00.
            return time.Subtract(TimeSpan.FromDays((int)time.DayOfWeek));
        }

        public static DateTime GetEndOfWeek(this DateTime time)
        {
            // Moves forward to Saturday (6 minus DayOfWeek), then rebuilds the value at 23:59:59,
            // which drops milliseconds and leaves Kind as Unspecified.
            var d = time.AddDays(6 - (int)time.DayOfWeek);
            return new DateTime(d.Year, d.Month, d.Day, 23, 59, 59);
        }

        public static DateTime GetFirstDayOfMonth(this DateTime time)
        {
            // Keeps hour, minute and second but drops milliseconds and Kind.
            return new DateTime(time.Year, time.Month, 1, time.Hour, time.Minute, time.Second);
        }

        public static DateTime GetLastDayOfMonth(this DateTime time)
        {
            // GetDaysInMonth accounts for leap years, so February 2024 ends on the 29th at
            // 23:59:59.
            return new DateTime(time.Year, time.Month, Gc.GetDaysInMonth(time.Year, time.Month), 23, 59, 59);
        }

        public static int GetWeekOfMonth(this DateTime time)
        {
            var firstDayOfTheMonth = new DateTime(time.Year, time.Month, 1);
            // Both week numbers come from the same year, so the difference never wraps; if the 1st
            // is a Saturday, Sunday the 2nd starts a new week and returns 2.
            return time.GetWeekOfYear() - firstDayOfTheMonth.GetWeekOfYear() + 1;
        }

        static int GetWeekOfYear(this DateTime time)
        {
            return Gc.GetWeekOfYear(time, CalendarWeekRule.FirstDay, DayOfWeek.Sunday);
        }
        
        public static string NormalFormatDateAndTimeWithTimeZone(this DateTimeOffset? dateAndTime)
        {
            if (dateAndTime != null)
                return dateAndTime.Value.NormalFormatDateAndTimeWithTimeZone();
            return "";
        }

        public static string NormalFormatDateAndTimeWithTimeZone(this DateTimeOffset dateAndTime)
        {
            // Converts to the machine's local zone first, so the printed offset is the server's,
            // not the one the value was stored with.
            dateAndTime = dateAndTime.ToLocalTime();
            return dateAndTime.ToString("dddd, dd MMMM yyyy h:mm tt zzz");
        }

        public static string NormalFormatDateWithoutTimeZone(this DateTime date)
        {
            return date.ToString("dddd, dd MMMM yyyy");
        }

        public static string NormalFormatDateAndTimeWithSecondsWithTimeZone(this DateTimeOffset? dateAndTime)
        {
            if (dateAndTime != null)
                return dateAndTime.Value.NormalFormatDateAndTimeWithSecondsWithTimeZone();
            return "";
        }

        public static string NormalFormatDateAndTimeWithSecondsWithTimeZone(this DateTimeOffset dateAndTime)
        {
            dateAndTime = dateAndTime.ToLocalTime();
            return dateAndTime.ToString("dddd, dd MMMM yyyy h:mm:ss tt zzz");
        }

        public static DateTime ConvertToTimeZone(this DateTime baseUtcDateTime, string timezoneId)
        {
            var timeZoneInfo = TZConvert.GetTimeZoneInfo(timezoneId);
            // Adds the zone's offset for that instant, so 00:00 UTC in a zone at +10:00 gives
            // 10:00.
            return baseUtcDateTime + timeZoneInfo.GetUtcOffset(baseUtcDateTime);
        }

        public static DateTime ConvertFromTimeZoneToUtc(this DateTime baseUtcDateTime, string timezoneId)
        {
            var timeZoneInfo = TZConvert.GetTimeZoneInfo(timezoneId);
            // Subtracts the offset to go back toward UTC.
            return baseUtcDateTime - timeZoneInfo.GetUtcOffset(baseUtcDateTime);
        }

        public static bool IsCloseEnoughTo(this DateTime actual, DateTime expected)
        {
            // Allow a difference of 1ms to account for jvm timestamps being rounded up/down and not 0 padded.
            return Math.Abs((actual - expected).TotalMilliseconds) < 1;
        }

        public static bool IsCloseEnoughTo(this DateTime? actual, DateTime? expected)
        {
            // Two missing values count as equal, while one missing value never does.
            if (!actual.HasValue && !expected.HasValue)
                return true;

            if (!actual.HasValue || !expected.HasValue)
                return false;

            // Allow a difference of 1ms to account for jvm timestamps being rounded up/down and not 0 padded.
            return Math.Abs((actual.Value - expected.Value).TotalMilliseconds) < 1;
        }

        public static string ToAmplitudeDateFormat(this DateTimeOffset dateTime)
        {
            // Amplitude expects dates in yyyy-mm-ddTHH:MM:SS. Omitting the timezone is allowed because we use
            // the UTC offset parameter (amplitude specific feature) to tell Amplitude that this is the natural
            // timezone of the date we send.
            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static DateTimeZone ToDateTimeZone(this string timeZoneId)
        {
            return timeZoneId.ToDateTimeZoneOrNull() ?? throw new Exception("Could not parse " + timeZoneId + " as a Time Zone");
        }
        
        public static DateTimeZone ToDateTimeZoneOrNull(this string timeZoneId)
        {
            // An IANA id is tried first; only if TZDB does not know it is the id treated as a
            // Windows id and mapped to IANA.
            return DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZoneId) ?? TryGetByWindowsZoneId(timeZoneId);

            static DateTimeZone TryGetByWindowsZoneId(string timeZoneId)
            {
                if (TZConvert.TryWindowsToIana(timeZoneId, out var ianaTimeZoneId))
                    return DateTimeZoneProviders.Tzdb.GetZoneOrNull(ianaTimeZoneId);
                
                return null;
            }
        }
        
        public static string ToWindowsTimeZoneId(this DateTimeZone zone)
        {
            // Throws rather than returning null when the IANA zone has no Windows mapping.
            if (TZConvert.TryIanaToWindows(zone.Id, out var windowsTimeZone))
                return windowsTimeZone;
                
            throw new Exception("Could not convert '" + zone.Id + "' to a Windows Time Zone ID");
        }

        public static bool IsInRange(this DateTime dateToCheck, DateTime startDate, DateTime endDate)
        {
            // Both ends are inclusive; if startDate is later than endDate the result is always
            // false.
            return dateToCheck >= startDate && dateToCheck <= endDate;
        }
    }
}
