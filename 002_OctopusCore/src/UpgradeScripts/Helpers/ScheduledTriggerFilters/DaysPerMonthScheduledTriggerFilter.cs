/*
 * A schedule filter of type DaysPerMonthSchedule, holding a start time, a MonthlyScheduleType and
 * date, day-number and weekday fields.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

public class DaysPerMonthScheduledTriggerFilter : ScheduleTriggerFilter
{
    public DaysPerMonthScheduledTriggerFilter() : base(TriggerFilterType.DaysPerMonthSchedule)
    {
    }

    public DateTime StartTime { get; set; }

    public MonthlyScheduleType MonthlyScheduleType { get; set; }
    /// <summary>
    /// null! only silences the nullable warning; nothing here gives it a value.
    /// </summary>
    public string DateOfMonth { get; set; } = null!;
    public string? DayNumberOfMonth { get; set; }
    public DayOfWeek? DayOfWeek { get; set; }
}
