/*
 * Helpers for NodaTime LocalDate values: yyyy-MM-dd formatting and parsing in the invariant
 * culture, today's date taken from the system or from a clock, day counts, and the start of the
 * month or the week.
 */
using System;
using NodaTime;
using NodaTime.Text;
using Octopus.Time;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Extensions;

public static class NodaLocalDateExtensionMethods
{
    static readonly LocalDatePattern LicenceDateParser = LocalDatePattern.CreateWithInvariantCulture("yyyy-MM-dd");

    public static string ToShortFormat(this LocalDate date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static LocalDate NowUtcLocalDate() => LocalDate.FromDateTime(DateTimeOffset.UtcNow.Date);

    public static LocalDate NowUtcLocalDate(this Octopus.Time.IClock clock) => LocalDate.FromDateTime(clock.GetUtcTime().Date);

    /// <summary>
    /// Calling Parse(...).Value throws if the text is not a valid yyyy-MM-dd date.
    /// </summary>
    public static LocalDate FromShortFormat(this string shortDate) => LicenceDateParser.Parse(shortDate).Value;

    /// <summary>
    /// The result is negative when laterDate falls before earlierDate.
    /// </summary>
    public static int DaysUntil(this LocalDate earlierDate, LocalDate laterDate) => Period.Between(earlierDate, laterDate, PeriodUnits.Days).Days;

    /// <summary>
    /// Adding 1 minus the day number steps back to the 1st; for example, the 17th moves back 16
    /// days.
    /// </summary>
    public static LocalDate StartOfMonth(this LocalDate date) => date.PlusDays(1 - date.Day);

    public static LocalDate StartOfWeek(this LocalDate date)
    {
        if (date.DayOfWeek == IsoDayOfWeek.Sunday)
        {
            return date;
        }

        // IsoDayOfWeek numbers Monday as 1 through Saturday as 6, so subtracting that number lands
        // on the previous Sunday; a Wednesday (3) moves back three days.
        var daysUntilStartOfWeek = (int)date.DayOfWeek;
        return date.PlusDays(0 - daysUntilStartOfWeek);
    }
    
    public static LocalDate Today(this NodaTime.IClock clock, DateTimeZone dateTimeZone) => clock.GetCurrentInstant().InZone(dateTimeZone).Date;
}
