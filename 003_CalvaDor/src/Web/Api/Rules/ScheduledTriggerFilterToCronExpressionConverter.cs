/*
 * Builds a six-field cron string (seconds, minutes, hours, day of month, month, day of week) from
 * a scheduled trigger filter resource. GetCronExpression chooses a builder by FilterType, and cron
 * filters pass through unchanged. The daily and days-per-week builders share
 * GetDailyTriggerScheduleIntervalSection for the first three fields and only append different
 * trailing fields. Settings that cannot be expressed throw a plain Exception, while an unknown
 * filter type returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace CalvaDor.Web.Api.Rules
{
    public class ScheduledTriggerFilterToCronExpressionConverter : IScheduledTriggerFilterToCronExpressionConverter
    {
        public string GetCronExpression(ScheduledTriggerFilterResource resource)
        {
            // Resources are cast with 'as', so a FilterType that does not match the concrete type
            // passes null to the builder.
            switch (resource.FilterType)
            {
                case TriggerFilterType.DailySchedule:
                    return GetCronExpressionFromDailyTriggerSchedule(resource as DailyScheduledTriggerFilterResource);
                case TriggerFilterType.DaysPerWeekSchedule:
                    return GetCronExpressionFromDaysPerWeekTriggerSchedule(resource as DaysPerWeekScheduledTriggerFilterResource);
                case TriggerFilterType.DaysPerMonthSchedule:
                    return GetCronExpressionFromDaysPerMonthTriggerSchedule(resource as DaysPerMonthScheduledTriggerFilterResource);
                case TriggerFilterType.CronExpressionSchedule:
                    // Returns the stored expression unchanged, or null if the resource is not a
                    // cron filter.
                    return (resource as CronScheduledTriggerFilterResource)?.CronExpression;
                default:
                    return null;
            }
        }

        static string GetCronExpressionFromDailyTriggerSchedule(
            DailyScheduledTriggerFilterResource dailyTriggerSchedule)
        {
            if (dailyTriggerSchedule == null)
                throw new Exception("DailyTriggerScheduleResource cannot be null");

            return GetDailyTriggerScheduleIntervalSection(dailyTriggerSchedule) + " * * *";
        }

        /// <summary>
        /// Returns only the seconds, minutes and hours fields.
        /// </summary>
        static string GetDailyTriggerScheduleIntervalSection(DailyScheduledTriggerFilterResource dailyTriggerSchedule)
        {
            if (dailyTriggerSchedule.RunType == ScheduledTriggerFilterRunType.RunAllDay)
                switch (dailyTriggerSchedule.Interval)
                {
                    case DailyScheduledTriggerInterval.Hour:
                        return $"0 0 */{dailyTriggerSchedule.HourInterval}";
                    case DailyScheduledTriggerInterval.Minute:
                        return $"0 */{dailyTriggerSchedule.MinuteInterval} *";
                    default:
                        throw new Exception($"DailyTriggerScheduleResource has an unsupported interval '{dailyTriggerSchedule.Interval}' when run all day is selected");
                }

            {
                // Reached only when the run type is not all-day, and such schedules need a start
                // time.
                if (dailyTriggerSchedule.StartTime.HasValue)
                    switch (dailyTriggerSchedule.Interval)
                    {
                        case DailyScheduledTriggerInterval.Once:
                            // For a start of 09:30:00 this gives "0 30 9", which fires once a day.
                            return
                                $"{dailyTriggerSchedule.StartTime.Value.Second} {dailyTriggerSchedule.StartTime.Value.Minute} {dailyTriggerSchedule.StartTime.Value.Hour}";
                        case DailyScheduledTriggerInterval.Minute:
                            // The minute steps are limited to the hours from the start hour
                            // through 23. A start of 22:05:00 every 10 minutes gives "0 5/10
                            // 22-23", and a start hour of 23 gives plain "23" instead of a range.
                            var hourString = dailyTriggerSchedule.StartTime.Value.Hour < 23
                                ? $"{dailyTriggerSchedule.StartTime.Value.Hour}-23"
                                : dailyTriggerSchedule.StartTime.Value.Hour.ToString();
                            return
                                $"{dailyTriggerSchedule.StartTime.Value.Second} {dailyTriggerSchedule.StartTime.Value.Minute}/{dailyTriggerSchedule.MinuteInterval} {hourString}";
                        case DailyScheduledTriggerInterval.Hour:
                            // A start of 09:30:00 every 3 hours gives "0 30 9/3", which steps from
                            // hour 9 until the end of the day.
                            return
                                $"{dailyTriggerSchedule.StartTime.Value.Second} {dailyTriggerSchedule.StartTime.Value.Minute} {dailyTriggerSchedule.StartTime.Value.Hour}/{dailyTriggerSchedule.HourInterval}";
                        default:
                            throw new Exception($"DailyTriggerScheduleResource has an unsupported interval '{dailyTriggerSchedule.Interval}' when a start time is selected");
                    }

                throw new Exception("DailyTriggerScheduleResource has an invalid start time");
            }
        }

        static string GetCronExpressionFromDaysPerWeekTriggerSchedule(
            DaysPerWeekScheduledTriggerFilterResource daysPerWeekTriggerSchedule)
        {
            // Days are numbered 0 for Sunday to 6 for Saturday and joined in that order. For
            // example, Monday and Friday give "1,5".
            var days = new List<string>();
            if (daysPerWeekTriggerSchedule.Sunday)
                days.Add("0");
            if (daysPerWeekTriggerSchedule.Monday)
                days.Add("1");
            if (daysPerWeekTriggerSchedule.Tuesday)
                days.Add("2");
            if (daysPerWeekTriggerSchedule.Wednesday)
                days.Add("3");
            if (daysPerWeekTriggerSchedule.Thursday)
                days.Add("4");
            if (daysPerWeekTriggerSchedule.Friday)
                days.Add("5");
            if (daysPerWeekTriggerSchedule.Saturday)
                days.Add("6");
            var daysWithCommas = string.Join(",", days);

            // At least one day must be selected, because an empty day-of-week field would not be a
            // valid expression.
            if (string.IsNullOrEmpty(daysWithCommas))
                throw new Exception("DailyTriggerScheduleResource has no days selected");

            // For example, a start of 09:30:00 once on Monday and Friday gives "0 30 9 * * 1,5".
            return GetDailyTriggerScheduleIntervalSection(daysPerWeekTriggerSchedule) + " * * " + daysWithCommas;
        }

        static string GetCronExpressionFromDaysPerMonthTriggerSchedule(
            DaysPerMonthScheduledTriggerFilterResource daysPerMonthTriggerSchedule)
        {
            var startTime = daysPerMonthTriggerSchedule.StartTime;
            if (daysPerMonthTriggerSchedule.MonthlyScheduleType == MonthlyScheduleType.DateOfMonth)
                return $"{startTime.Second} {startTime.Minute} {startTime.Hour} {daysPerMonthTriggerSchedule.DateOfMonth} * *";

            if (daysPerMonthTriggerSchedule.MonthlyScheduleType == MonthlyScheduleType.DayOfMonth)
            {
                // "L" is matched case-insensitively and marks the last occurrence of the weekday
                // in the month.
                var isLastDayOfMonth =
                    daysPerMonthTriggerSchedule.DayNumberOfMonth.Equals("L",
                        StringComparison.InvariantCultureIgnoreCase);
                // A weekday value of 5 with number 2 gives "5#2", and with "L" it gives "5L".
                var dayOfMonthExpression = $"{(int) daysPerMonthTriggerSchedule.DayOfWeek.Value}{(isLastDayOfMonth ? string.Empty : "#")}{daysPerMonthTriggerSchedule.DayNumberOfMonth}";
                // "?" leaves the day of month unspecified because the day-of-week field chooses
                // the day.
                return $"{startTime.Second} {startTime.Minute} {startTime.Hour} ? * {dayOfMonthExpression}";
            }

            throw new Exception(
                $"DaysPerMonthTriggerScheduleResource has an unknown MonthlyScheduleType of {daysPerMonthTriggerSchedule.MonthlyScheduleType}");
        }
    }
}
