namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

/// <summary>
/// Stored shape of a schedule that repeats at an hour or minute interval between RunAfter and
/// RunUntil on the chosen weekdays.
/// </summary>
public class ContinuousDailyScheduledTriggerFilter : ScheduleTriggerFilter
{
    public ContinuousDailyScheduledTriggerFilter() : base(TriggerFilterType.ContinuousDailySchedule)
    {
    }

    public DateTime RunAfter { get; set; }
    public DateTime RunUntil { get; set; }
    public DailyScheduledTriggerInterval Interval { get; set; }
    public short? HourInterval { get; set; }
    public short? MinuteInterval { get; set; }
    public DaysOfWeek DaysOfWeek { get; set; }
}
