using System;
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;

/// <summary>
/// A freeze's recurrence as the API carries it. The type names the subclass that holds the
/// fields of its kind; the start and end dates are those of the current or next occurrence.
/// </summary>
public abstract class RecurringScheduleResource
{
    protected RecurringScheduleResource(RecurringScheduleType type)
    {
        Type = type;
    }

    public RecurringScheduleType Type { get; set; }

    public int Unit { get; set; }

    public RecurringScheduleEndType EndType { get; set; }

    public DateTimeOffset? EndOnDate { get; set; }

    public int? EndAfterOccurrences { get; set; }

    public DateTimeOffset? StartDate { get; set; }

    public DateTimeOffset? EndDate { get; set; }

    /// <summary>
    /// The offset from UTC, in minutes, of the user who set the schedule.
    /// </summary>
    public int UserUtcOffsetInMinutes { get; set; }
}

/// <summary>
/// Repeats every <see cref="RecurringScheduleResource.Unit"/> days.
/// </summary>
public class DailyRecurringScheduleResource : RecurringScheduleResource
{
    public DailyRecurringScheduleResource() : base(RecurringScheduleType.Daily)
    {
    }
}

/// <summary>
/// Repeats on the named days of every <see cref="RecurringScheduleResource.Unit"/> weeks.
/// </summary>
public class WeeklyRecurringScheduleResource : RecurringScheduleResource
{
    public WeeklyRecurringScheduleResource(string[] daysOfWeek) : base(RecurringScheduleType.Weekly)
    {
        DaysOfWeek = daysOfWeek;
    }

    public string[] DaysOfWeek { get; set; }
}

/// <summary>
/// Repeats every <see cref="RecurringScheduleResource.Unit"/> months, on a date of the month or on
/// an ordinal weekday (such as the second Tuesday), as the monthly schedule type says.
/// </summary>
public class MonthlyRecurringScheduleResource : RecurringScheduleResource
{
    public MonthlyRecurringScheduleResource() : base(RecurringScheduleType.Monthly)
    {
    }

    public MonthlyScheduleType MonthlyScheduleType { get; set; }

    public string? DateOfMonth { get; set; }

    public string? DayNumberOfMonth { get; set; }

    public ProjectTriggers.DayOfWeek? DayOfWeek { get; set; }
}

/// <summary>
/// Repeats every <see cref="RecurringScheduleResource.Unit"/> years.
/// </summary>
public class AnnuallyRecurringScheduleResource : RecurringScheduleResource
{
    public AnnuallyRecurringScheduleResource() : base(RecurringScheduleType.Annually)
    {
    }
}
