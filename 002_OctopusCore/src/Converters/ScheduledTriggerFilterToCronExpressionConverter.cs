/*
 * Turns a project scheduled trigger filter into a cron expression whose fields run second, minute,
 * hour, day of month, month and day of week. GetCronExpression casts the filter to the subtype
 * named by its FilterType and builds the text from that subtype's fields. Cron filters return
 * their stored expression unchanged, and unknown filter types return null. The daily builders
 * require at least one day of the week, and the monthly builder requires the fields its
 * MonthlyScheduleType needs, throwing otherwise.
 */
using System;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using CalvaDor.MessageContracts.Features.ProjectTriggers;

namespace Octopus.Core.Converters;

public class ScheduledTriggerFilterToCronExpressionConverter : IScheduledTriggerFilterToCronExpressionConverter
{
    public string GetCronExpression(ScheduleTriggerFilter filter)
    {
        switch (filter.FilterType)
        {
            case TriggerFilterType.ContinuousDailySchedule:
                return GetCronExpressionFromContinuousDailyTriggerSchedule((ContinuousDailyScheduledTriggerFilter)filter);
            case TriggerFilterType.OnceDailySchedule:
                return GetCronExpressionFromOnceDailyTriggerSchedule((OnceDailyScheduledTriggerFilter)filter);
            case TriggerFilterType.DaysPerMonthSchedule:
                return GetCronExpressionFromDaysPerMonthTriggerSchedule((DaysPerMonthScheduledTriggerFilter)filter);
            case TriggerFilterType.CronExpressionSchedule:
                // The "as" cast with "?." returns null instead of throwing when the object is not
                // a CronScheduledTriggerFilter.
                return (filter as CronScheduledTriggerFilter)?.CronExpression;
            default:
                return null;
        }
    }
    
    static string GetOnceDailyTriggerScheduleIntervalSection(OnceDailyScheduledTriggerFilter onceDailySchedule)
    {
        // Example: a start time of 14:05:30 gives "30 5 14".
        return $"{onceDailySchedule.StartTime.Second} {onceDailySchedule.StartTime.Minute} {onceDailySchedule.StartTime.Hour}";
    }

    static string GetContinuousDailyTriggerScheduleIntervalSection(
        ContinuousDailyScheduledTriggerFilter dailyTriggerSchedule)
    {
        switch (dailyTriggerSchedule.Interval)
        {
            case DailyScheduledTriggerInterval.OnceHourly:
                // Example: RunAfter at hour 8 with HourInterval 2 gives "0 0 8/2", which fires on
                // the hour every two hours from 08:00.
                return $"0 0 {dailyTriggerSchedule.RunAfter.Hour}/{dailyTriggerSchedule.HourInterval}";
            case DailyScheduledTriggerInterval.OnceEveryMinute:
                return $"0 */{dailyTriggerSchedule.MinuteInterval} *";
        }

        // Any interval other than the two handled above falls through the switch to this throw.
        throw new Exception(
            $"ContinuousDailyScheduledTriggerFilterResource has an unsupported interval '{dailyTriggerSchedule.Interval}' when run all day is selected");
    }

    static string GetCronExpressionFromContinuousDailyTriggerSchedule(
        ContinuousDailyScheduledTriggerFilter continuousDailySchedule)
    {
        var days = DaysOfWeekHelpers.GetDaysFromEnum(continuousDailySchedule.DaysOfWeek);
        var cronDays = string.Join(",", days);

        if (string.IsNullOrEmpty(cronDays))
        {
            throw new Exception("Please select at least one day of the week to schedule continuous trigger execution.");
        }

        // The interval section supplies seconds, minutes and hours, and the joined day list
        // restricts the weekdays.
        return GetContinuousDailyTriggerScheduleIntervalSection(continuousDailySchedule) + " * * " + cronDays;
    }

    static string GetCronExpressionFromOnceDailyTriggerSchedule(OnceDailyScheduledTriggerFilter onceDailyTriggerSchedule)
    {
        var days = DaysOfWeekHelpers.GetDaysFromEnum(onceDailyTriggerSchedule.DaysOfWeek);
        var cronDays = string.Join(",", days);

        if (string.IsNullOrEmpty(cronDays))
        {
            throw new Exception("Please select at least one day of the week to schedule trigger execution");
        }

        // Example: a start of 14:05:30 gives "30 5 14 * * " followed by the joined day list.
        return GetOnceDailyTriggerScheduleIntervalSection(onceDailyTriggerSchedule) + " * * " + cronDays;
    }

    static string GetCronExpressionFromDaysPerMonthTriggerSchedule(
        DaysPerMonthScheduledTriggerFilter daysPerMonthTriggerSchedule)
    {
        var start = daysPerMonthTriggerSchedule.StartTime;
        
        if (daysPerMonthTriggerSchedule.MonthlyScheduleType == MonthlyScheduleType.DateOfMonth)
        {
            if (daysPerMonthTriggerSchedule.DateOfMonth is null)
            {
                throw new Exception(
                    "Please set a specific date of the month for the scheduled trigger to execute");
            }

            // Example: DateOfMonth 10 at 14:05:30 gives "30 5 14 10 * *", which fires on the 10th
            // of every month.
            return $"{start.Second} {start.Minute} {start.Hour} {daysPerMonthTriggerSchedule.DateOfMonth} * *";
        }

        if (daysPerMonthTriggerSchedule.MonthlyScheduleType == MonthlyScheduleType.DayOfMonth)
        {
            if (!daysPerMonthTriggerSchedule.DayOfWeek.HasValue)
            {
                throw new Exception(
                    "Please set a specific day of the month for the scheduled trigger to execute");
            }

            if (daysPerMonthTriggerSchedule.DayNumberOfMonth is null)
            {
                throw new Exception("Please set a month for the scheduled trigger to execute");
            }

            // "L", in any case, means the last such weekday and omits "#"; other values are joined
            // with "#" to pick the nth occurrence, so weekday value 1 with "2" gives "1#2".
            var isLastDayOfMonth = daysPerMonthTriggerSchedule.DayNumberOfMonth.Equals("L", StringComparison.OrdinalIgnoreCase);
            var cronDayOfMonth = $"{(int)daysPerMonthTriggerSchedule.DayOfWeek.Value}{(isLastDayOfMonth ? string.Empty : "#")}{daysPerMonthTriggerSchedule.DayNumberOfMonth}";
            // Day of month is "?" because the weekday field decides the date, and the month is
            // "*", so this runs every month.
            return $"{start.Second} {start.Minute} {start.Hour} ? * {cronDayOfMonth}";
        }

        throw new Exception(
            $"DaysPerMonthTriggerScheduleResource has an unknown MonthlyScheduleType of {daysPerMonthTriggerSchedule.MonthlyScheduleType}");
    }
}
