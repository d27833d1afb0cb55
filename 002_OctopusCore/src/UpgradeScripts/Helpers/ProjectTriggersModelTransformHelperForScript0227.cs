/*
 * Converts the older daily and days-per-week schedule filters into the newer filter models during
 * an upgrade. The model chosen depends on the filter's Interval. Two string mappers rewrite
 * type-name prefixes inside stored JSON so it can be read into these helper types and then written
 * back under the model namespace.
 */
using System;
using Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

namespace Octopus.Core.UpgradeScripts.Helpers;

public static class ProjectTriggersModelTransformHelperForScript0227
{
    /// <summary>
    /// Rewrites every quoted string that starts with the model's ProjectTrigger namespace, so
    /// "Octopus.Core.Model.Projects.ProjectTrigger.X" becomes
    /// "Octopus.Core.UpgradeScripts.Helpers.X". The leading quote limits matches to values that
    /// begin with the prefix.
    /// </summary>
    public static string MapJsonTypeToUpgradeModel(string json) =>
        json
            .Replace("\"Octopus.Core.Model.Projects.ProjectTrigger.", "\"Octopus.Core.UpgradeScripts.Helpers.");
    /// <summary>
    /// Does the reverse of MapJsonTypeToUpgradeModel, so type names point back at the model
    /// namespace before the JSON is stored.
    /// </summary>
    public static string MapJsonTypeFromUpgradeModel(string json) =>
        json
            .Replace("\"Octopus.Core.UpgradeScripts.Helpers.", "\"Octopus.Core.Model.Projects.ProjectTrigger.");

    /// <summary>
    /// There are three outcomes. OnceDaily gives a once-daily filter for all seven days.
    /// OnceEveryMinute gives a cron filter that carries only the timezone, cron expression and next
    /// run. Any other interval gives a continuous filter for all seven days. Its window runs from
    /// StartTime (or DateTime.MinValue when StartTime is unset) to 23:59 on DateTime.MinValue's
    /// date, and it keeps the hour and minute intervals.
    /// </summary>
    public static ScheduleTriggerFilter ConvertDailyScheduledTriggerFilterToNewModel(DailyScheduledTriggerFilter dailyScheduledTriggerFilter)
    {
        if (dailyScheduledTriggerFilter.Interval == DailyScheduledTriggerInterval.OnceDaily)
        {
            // A once-daily filter needs a concrete start time, so an unset StartTime stops the
            // conversion with an exception instead of producing a filter without one.
            if (!dailyScheduledTriggerFilter.StartTime.HasValue)
                throw new Exception("Start time must be set on once daily triggers");

            return new OnceDailyScheduledTriggerFilter
            {
                DaysOfWeek =  DaysOfWeek.Sunday |
                              DaysOfWeek.Monday |
                              DaysOfWeek.Tuesday |
                              DaysOfWeek.Wednesday |
                              DaysOfWeek.Thursday |
                              DaysOfWeek.Friday |
                              DaysOfWeek.Saturday,
                Timezone = dailyScheduledTriggerFilter.Timezone,
                StartTime = dailyScheduledTriggerFilter.StartTime.Value,
                CronExpression = dailyScheduledTriggerFilter.CronExpression,
                NextScheduledRun = dailyScheduledTriggerFilter.NextScheduledRun
            };
        }

        // In this branch the cron expression alone defines the schedule, so days, start time and
        // intervals are dropped.
        if (dailyScheduledTriggerFilter.Interval == DailyScheduledTriggerInterval.OnceEveryMinute)
        {
            return new CronScheduledTriggerFilter
            {
                Timezone = dailyScheduledTriggerFilter.Timezone,
                CronExpression = dailyScheduledTriggerFilter.CronExpression,
                NextScheduledRun = dailyScheduledTriggerFilter.NextScheduledRun
            };
        }
        
        // Continuous*
        return new ContinuousDailyScheduledTriggerFilter
        {
            DaysOfWeek = DaysOfWeek.Sunday |
                         DaysOfWeek.Monday |
                         DaysOfWeek.Tuesday |
                         DaysOfWeek.Wednesday |
                         DaysOfWeek.Thursday |
                         DaysOfWeek.Friday |
                         DaysOfWeek.Saturday,
            Timezone = dailyScheduledTriggerFilter.Timezone,
            CronExpression = dailyScheduledTriggerFilter.CronExpression,
            Interval = dailyScheduledTriggerFilter.Interval,
            HourInterval = dailyScheduledTriggerFilter.HourInterval,
            MinuteInterval = dailyScheduledTriggerFilter.MinuteInterval,
            RunAfter = dailyScheduledTriggerFilter.StartTime ?? DateTime.MinValue,
            RunUntil = DateTime.MinValue.AddHours(23).AddMinutes(59),
            NextScheduledRun = dailyScheduledTriggerFilter.NextScheduledRun
        };
    }

    /// <summary>
    /// Uses the same three-way choice and field mapping as the daily conversion. The only
    /// difference is that the days come from the filter's seven per-day flags instead of being all
    /// seven days.
    /// </summary>
    public static ScheduleTriggerFilter ConvertDaysPerWeekScheduledTriggerFilterToNewModel(DaysPerWeekScheduledTriggerFilter daysPerWeekScheduledTriggerFilter)
    {
        if (daysPerWeekScheduledTriggerFilter.Interval == DailyScheduledTriggerInterval.OnceDaily)
        {
            // Has the same precondition as the daily case: a once-daily result cannot be built
            // without a start time.
            if (!daysPerWeekScheduledTriggerFilter.StartTime.HasValue)
                throw new Exception("Start time must be set on once daily triggers");

            return new OnceDailyScheduledTriggerFilter
            {
                DaysOfWeek =  DaysOfWeekFromDaysPerWeekScheduledTriggerFilter(daysPerWeekScheduledTriggerFilter),
                Timezone = daysPerWeekScheduledTriggerFilter.Timezone,
                StartTime = daysPerWeekScheduledTriggerFilter.StartTime.Value,
                CronExpression = daysPerWeekScheduledTriggerFilter.CronExpression,
                NextScheduledRun = daysPerWeekScheduledTriggerFilter.NextScheduledRun
            };
        }

        // Only the timezone, cron expression and next run carry over into the cron filter.
        if (daysPerWeekScheduledTriggerFilter.Interval == DailyScheduledTriggerInterval.OnceEveryMinute)
        {
            return new CronScheduledTriggerFilter
            {
                Timezone = daysPerWeekScheduledTriggerFilter.Timezone,
                CronExpression = daysPerWeekScheduledTriggerFilter.CronExpression,
                NextScheduledRun = daysPerWeekScheduledTriggerFilter.NextScheduledRun
            };
        }
        
        // Continuous*
        return new ContinuousDailyScheduledTriggerFilter
        {
            DaysOfWeek = DaysOfWeekFromDaysPerWeekScheduledTriggerFilter(daysPerWeekScheduledTriggerFilter),
            Timezone = daysPerWeekScheduledTriggerFilter.Timezone,
            CronExpression = daysPerWeekScheduledTriggerFilter.CronExpression,
            Interval = daysPerWeekScheduledTriggerFilter.Interval,
            HourInterval = daysPerWeekScheduledTriggerFilter.HourInterval,
            MinuteInterval = daysPerWeekScheduledTriggerFilter.MinuteInterval,
            RunAfter = daysPerWeekScheduledTriggerFilter.StartTime ?? DateTime.MinValue,
            RunUntil = DateTime.MinValue.AddHours(23).AddMinutes(59),
            NextScheduledRun = daysPerWeekScheduledTriggerFilter.NextScheduledRun
        };
    }

    /// <summary>
    /// ORs in the flag for each day set to true. For example, Monday and Friday true give
    /// Monday|Friday. No days set gives 0, and that value is passed on unchanged.
    /// </summary>
    private static DaysOfWeek DaysOfWeekFromDaysPerWeekScheduledTriggerFilter(DaysPerWeekScheduledTriggerFilter daysPerWeekScheduledTriggerFilter)
    {
        var days = (DaysOfWeek) 0;
        if (daysPerWeekScheduledTriggerFilter.Sunday) days |= DaysOfWeek.Sunday;
        if (daysPerWeekScheduledTriggerFilter.Monday) days |= DaysOfWeek.Monday;
        if (daysPerWeekScheduledTriggerFilter.Tuesday) days |= DaysOfWeek.Tuesday;
        if (daysPerWeekScheduledTriggerFilter.Wednesday) days |= DaysOfWeek.Wednesday;
        if (daysPerWeekScheduledTriggerFilter.Thursday) days |= DaysOfWeek.Thursday;
        if (daysPerWeekScheduledTriggerFilter.Friday) days |= DaysOfWeek.Friday;
        if (daysPerWeekScheduledTriggerFilter.Saturday) days |= DaysOfWeek.Saturday;
        return days;
    }
}
