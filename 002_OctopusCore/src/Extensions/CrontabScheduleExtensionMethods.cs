/*
 * Decides whether a scheduled trigger filter is due at a given UTC processing time, and rewrites
 * cron expressions into a normalized text form with three-letter month and day names.
 * IsScheduledToRun turns the filter into a cron expression, parses it, and gets the latest
 * occurrence in the filter's timezone through GetPreviousOccurrenceInSpecifiedTimeZone. It then
 * checks that occurrence against LastRun and, for continuous daily filters, against the
 * RunAfter/RunUntil window. SanitizeCron parses an expression and hands it to Sanitized, which
 * rebuilds each field through GetFilterString and passes the month and day-of-week formatters that
 * use the CronDayOfWeek lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NCrontab.Advanced;
using NCrontab.Advanced.Enumerations;
using NCrontab.Advanced.Filters;
using NCrontab.Advanced.Interfaces;
using Octopus.Core.Converters;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Util;
using Octopus.Diagnostics;
#nullable enable
namespace Octopus.Core.Extensions;

public static class CrontabScheduleExtensionMethods
{
    public static bool IsScheduledToRun(this ScheduleTriggerFilter scheduleTriggerFilter, DateTime processingDateTimeUtc)
    {
        var converter = new ScheduledTriggerFilterToCronExpressionConverter();
        var cronExpression = converter.GetCronExpression(scheduleTriggerFilter);

        // The converter found no cron expression, so the filter sets no schedule and the trigger
        // counts as due.
        if (cronExpression == null)
        {
            return true;
        }

        var crontabSchedule = CronExpressionParser.Parse(cronExpression);
        var lastScheduledTime = crontabSchedule.GetPreviousOccurrenceInSpecifiedTimeZone(processingDateTimeUtc, scheduleTriggerFilter.Timezone);

        // A null occurrence means the schedule returned a MinValue or MaxValue sentinel, so there
        // is nothing to run for.
        if (lastScheduledTime == null)
        {
            return false;
        }

        // A LastRun of MinValue means the trigger never ran. Otherwise LastRun is converted into
        // the same timezone as the occurrence before comparing. For example, an occurrence at
        // 09:00 local and a LastRun of 09:05 local returns false.
        if (scheduleTriggerFilter.LastRun != DateTime.MinValue && lastScheduledTime <= scheduleTriggerFilter.LastRun.ConvertToTimeZone(scheduleTriggerFilter.Timezone))
        {
            // Has already ran since last scheduled time
            return false;
        }

        // Only the hour and minute of the occurrence are checked against the window, and both ends
        // are inclusive. With RunAfter 08:30, an occurrence at 08:15 fails the first test because
        // the hours match and 30 > 15. With RunUntil 17:00, an occurrence at 17:00 passes.
        if (scheduleTriggerFilter is ContinuousDailyScheduledTriggerFilter cdsf)
        {
            if (cdsf.RunAfter.Hour > lastScheduledTime.Value.Hour || (cdsf.RunAfter.Hour == lastScheduledTime.Value.Hour && cdsf.RunAfter.Minute > lastScheduledTime.Value.Minute))
            {
                return false;
            }

            if (cdsf.RunUntil.Hour < lastScheduledTime.Value.Hour || (cdsf.RunUntil.Hour == lastScheduledTime.Value.Hour && cdsf.RunUntil.Minute < lastScheduledTime.Value.Minute))
            {
                return false;
            }
        }

        return true;
    }

    public static DateTime? GetPreviousOccurrenceInSpecifiedTimeZone(this CrontabSchedule crontabSchedule, DateTime currentProcessingTimeUtc, string? timeZone)
    {
        // The MinValue and MaxValue extremes go to the schedule unconverted, while every other
        // time is first shifted into the given timezone.
        if (currentProcessingTimeUtc != DateTime.MaxValue && currentProcessingTimeUtc != DateTime.MinValue)
        {
            currentProcessingTimeUtc = currentProcessingTimeUtc.ConvertToTimeZone(timeZone);
        }

        var lastScheduledTime = crontabSchedule.GetPreviousOccurrence(currentProcessingTimeUtc);

        // Maps the sentinel results to null, so callers test for null instead of the extremes.
        if (lastScheduledTime == DateTime.MinValue || lastScheduledTime == DateTime.MaxValue)
        {
            return null;
        }

        return lastScheduledTime;
    }

    /// <summary>
    /// Reverses Constants.CronDays to map a cron day number to a DayOfWeek. A duplicate number in
    /// CronDays would make ToDictionary throw when the type initializes.
    /// </summary>
    static readonly Dictionary<int, DayOfWeek> CronDayOfWeek = Constants.CronDays.Select(x => new KeyValuePair<int, DayOfWeek>(x.Value, x.Key)).ToDictionary(x => x.Key, x => x.Value);

    /// <summary>
    /// Null, blank or unparsable input is returned unchanged, so null in gives null out. Only an
    /// expression that parses is rewritten.
    /// </summary>
    public static string SanitizeCron(this string? expression)
    {
        if (!string.IsNullOrWhiteSpace(expression))
        {
            try
            {
                return CronExpressionParser.Parse(expression!).Sanitized();
            }
            catch (Exception)
            {
                // Do nothing, just return the source expression.
            }
        }

        return expression!;
    }

    /// <summary>
    /// Fields are emitted in cron order. The seconds field is added only for formats with seconds,
    /// and the year field only for formats with years, so the output keeps the field count of the
    /// input.
    /// </summary>
    public static string Sanitized(this CrontabSchedule schedule)
    {
        var filters = new List<string>();

        if (schedule.Format == CronStringFormat.WithSeconds ||
            schedule.Format == CronStringFormat.WithSecondsAndYears)
        {
            filters.Add(schedule.GetFilterString(CrontabFieldKind.Second));
        }

        filters.Add(schedule.GetFilterString(CrontabFieldKind.Minute));
        filters.Add(schedule.GetFilterString(CrontabFieldKind.Hour));
        filters.Add(schedule.GetFilterString(CrontabFieldKind.Day));
        filters.Add(schedule.GetFilterString(CrontabFieldKind.Month, ToThreeLetterMonth));
        filters.Add(schedule.GetFilterString(CrontabFieldKind.DayOfWeek, ToThreeLetterDay));

        if (schedule.Format == CronStringFormat.WithYears ||
            schedule.Format == CronStringFormat.WithSecondsAndYears)
        {
            filters.Add(schedule.GetFilterString(CrontabFieldKind.Year));
        }

        return string.Join(" ", filters.ToArray());
    }

    /// <summary>
    /// day % 7 folds 7 onto 0 before the lookup. A number with no entry in CronDayOfWeek throws
    /// KeyNotFoundException.
    /// </summary>
    static string DayName(int day) => DateTimeFormatInfo.InvariantInfo.GetAbbreviatedDayName(CronDayOfWeek[day % 7]);

    /// <summary>
    /// Specific values, ranges and nth-weekday filters are given day names. An nth-weekday filter
    /// renders as name, '#' and week number. Any other filter kind falls back to its own ToString,
    /// and a null from that becomes "".
    /// </summary>
    static string ToThreeLetterDay(ICronFilter filter)
    {
        if (filter is SpecificFilter specificFilter)
        {
            return DayName(specificFilter.SpecificValue);
        }
        if (filter is RangeFilter rangeFilter)
        {
            return DayName(rangeFilter.Start) + "-" + DayName(rangeFilter.End);
        }
        if (filter is SpecificDayOfWeekInMonthFilter specificDayOfWeekInMonthFilter)
        {
            return $"{DayName(specificDayOfWeekInMonthFilter.DayOfWeek)}#{specificDayOfWeekInMonthFilter.WeekNumber}";
        }
        return filter.ToString() ?? "";
    }

    /// <summary>
    /// Uses invariant culture, so 1 gives "Jan" and 12 gives "Dec" on every machine locale.
    /// </summary>
    static string MonthName(int month) => DateTimeFormatInfo.InvariantInfo.GetAbbreviatedMonthName(month);

    static string ToThreeLetterMonth(ICronFilter filter)
    {
        if (filter is SpecificFilter specificFilter)
        {
            return MonthName(specificFilter.SpecificValue);
        }
        if (filter is RangeFilter rangeFilter)
        {
            return MonthName(rangeFilter.Start) + "-" + MonthName(rangeFilter.End);
        }
        return filter.ToString() ?? "";
    }

    /// <summary>
    /// One field can hold several filters. Each is formatted with func when given, otherwise with
    /// ToString, and the results are joined by commas. For example, month filters for 1 and 6 give
    /// "Jan,Jun".
    /// </summary>
    static string GetFilterString(this CrontabSchedule schedule, CrontabFieldKind kind, Func<ICronFilter, string>? func = null)
    {
        return string.Join(",", schedule.Filters
            .Where(x => x.Key == kind)
            .SelectMany(x => x.Value.Select(y => func != null ? func(y) : y.ToString()!))
            .ToArray());
    }
}
