/*
 * Turns a deployment freeze's recurring schedule and its start time into a cron expression string.
 * GetCronExpression dispatches on the schedule type and casts to the weekly or monthly subtype
 * when their extra fields are needed; an unknown type yields null rather than an exception. Each
 * expression starts with a "*" field followed by the start's minute and hour. A Unit above 1
 * becomes a value/step field anchored at the start's day, month or year. Weekly schedules with no
 * days, and monthly schedules missing the fields their kind needs, throw.
 */
using System;
using Octopus.Core.Model.DeploymentFreezes.RecurringSchedules;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.ProjectTriggers;

namespace Octopus.Core.Converters;

public class RecurringScheduleToCronExpressionConverter : IRecurringScheduleToCronExpressionConverter
{
    public string GetCronExpression(DateTimeOffset freezeStart, RecurringSchedule recurringSchedule)
    {
        switch (recurringSchedule.Type)
        {
            case RecurringScheduleType.Once:
                return GetCronExpressionFromOnceDailyRecurringSchedule(freezeStart, recurringSchedule);
            case RecurringScheduleType.Weekly:
                return GetCronExpressionFromDaysPerWeekRecurringSchedule(freezeStart,
                    (WeeklyRecurringSchedule)recurringSchedule);
            case RecurringScheduleType.Monthly:
                return GetCronExpressionFromDaysPerMonthRecurringSchedule(freezeStart,
                    (MonthlyRecurringSchedule)recurringSchedule);
            case RecurringScheduleType.Annually:
                return GetCronExpressionFromAnnuallyRecurringSchedule(freezeStart, recurringSchedule);
            default:
                return null;
        }
    }

    /// <summary>
    /// Example: step 1 gives "*", while value 15 with step 3 gives "15/3", which starts at 15 and
    /// repeats every third unit.
    /// </summary>
    static string GetEveryOrEveryNth(int value, int step)
    {
        return step == 1 ? "*" : $"{value}/{step}";
    }

    /// <summary>
    /// Example: a start at 09:30 gives "* 30 9".
    /// </summary>
    static string GetOnceDailyTriggerScheduleIntervalSection(DateTimeOffset start)
    {
        return $"* {start.Minute} {start.Hour}";
    }

    static string GetCronExpressionFromOnceDailyRecurringSchedule(DateTimeOffset freezeStart,
        RecurringSchedule onceDailyRecurringSchedule)
    {
        // Example: a start on day 15 at 09:30 with Unit 2 gives "* 30 9 15/2 * *", which repeats
        // every second day from the 15th.
        return GetOnceDailyTriggerScheduleIntervalSection(freezeStart) + " "
                                                                       + GetEveryOrEveryNth(freezeStart.Day,
                                                                           onceDailyRecurringSchedule.Unit) + " * *";
    }

    static string GetCronExpressionFromAnnuallyRecurringSchedule(DateTimeOffset freezeStart,
        RecurringSchedule annuallyRecurringSchedule)
    {
        // Seven fields with the year last. Example: a start at 09:30 on day 15 of month 3 with
        // Unit 1 gives "* 30 9 15 3 * *"; with Unit 2 the last field becomes the start year
        // followed by "/2".
        return
            $"{GetOnceDailyTriggerScheduleIntervalSection(freezeStart)} {freezeStart.Day} {freezeStart.Month} * {GetEveryOrEveryNth(freezeStart.Year, annuallyRecurringSchedule.Unit)}";
    }

    static string GetCronExpressionFromDaysPerWeekRecurringSchedule(
        DateTimeOffset freezeStart,
        WeeklyRecurringSchedule daysPerWeekRecurringSchedule)
    {
        // Days come from the DaysOfWeek flags; an empty join means no day was chosen.
        var days = DaysOfWeekHelpers.GetDaysFromEnum(daysPerWeekRecurringSchedule.DaysOfWeek);
        var cronDays = string.Join(",", days);

        if (string.IsNullOrEmpty(cronDays))
        {
            throw new Exception("Please select at least one day of the week to schedule continuous trigger execution.");
        }

        // Day of month and month stay unrestricted, and the joined day list ends the expression.
        return GetOnceDailyTriggerScheduleIntervalSection(freezeStart) + " * * " + cronDays;
    }

    static string GetCronExpressionFromDaysPerMonthRecurringSchedule(
        DateTimeOffset freezeStart,
        MonthlyRecurringSchedule daysPerMonthRecurringSchedule)
    {
        switch (daysPerMonthRecurringSchedule.MonthlyScheduleType)
        {
            case MonthlyScheduleType.DateOfMonth:
                // This null check guards the interpolation below, which would otherwise leave the
                // day-of-month field empty.
                if (daysPerMonthRecurringSchedule.DateOfMonth is null)
                {
                    throw new Exception("Please set a specific date of the month for the scheduled trigger to execute");
                }

                // Example: DateOfMonth 10, a start in month 4 at 09:30, and Unit 3 give "* 30 9 10
                // 4/3 *", which fires on the 10th of every third month from month 4.
                return
                    $"{GetOnceDailyTriggerScheduleIntervalSection(freezeStart)} {daysPerMonthRecurringSchedule.DateOfMonth} {GetEveryOrEveryNth(freezeStart.Month, daysPerMonthRecurringSchedule.Unit)} *";
            case MonthlyScheduleType.DayOfMonth:
                if (!daysPerMonthRecurringSchedule.DayOfWeek.HasValue)
                {
                    throw new Exception(
                        "Please set a specific day of the month for the scheduled trigger to execute");
                }

                if (daysPerMonthRecurringSchedule.DayNumberOfMonth is null)
                {
                    throw new Exception("Please set a month for the scheduled trigger to execute");
                }

                // A case-insensitive "L" selects the last such weekday and is written without "#";
                // any other DayNumberOfMonth is joined with "#" to pick the nth occurrence.
                // Example: a DayOfWeek with integer value 1 and DayNumberOfMonth "2" gives "1#2",
                // while "L" gives "1L".
                var isLastDayOfMonth = daysPerMonthRecurringSchedule.DayNumberOfMonth.Equals("L", StringComparison.OrdinalIgnoreCase);
                var cronDayOfMonth = $"{(int)daysPerMonthRecurringSchedule.DayOfWeek.Value}{(isLastDayOfMonth ? string.Empty : "#")}{daysPerMonthRecurringSchedule.DayNumberOfMonth}";
                // Day of month is "?" because the weekday field carries the constraint.
                return
                    $"{GetOnceDailyTriggerScheduleIntervalSection(freezeStart)} ? {GetEveryOrEveryNth(freezeStart.Month, daysPerMonthRecurringSchedule.Unit)} {cronDayOfMonth}";
            default:
                throw new Exception(
                    $"DaysPerMonthRecurringSchedule has an unknown MonthlyScheduleType of {daysPerMonthRecurringSchedule.MonthlyScheduleType}");
        }
    }
}
