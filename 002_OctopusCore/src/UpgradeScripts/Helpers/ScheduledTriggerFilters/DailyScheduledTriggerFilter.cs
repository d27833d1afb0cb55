/*
 * A schedule filter of type DailySchedule, holding an optional start time, a run type and an
 * interval in hours or minutes.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

public class DailyScheduledTriggerFilter : ScheduleTriggerFilter
{
    public DailyScheduledTriggerFilter() : base(TriggerFilterType.DailySchedule)
    {
    }

    /// <summary>
    /// Lets derived filters keep these daily fields under their own filter type.
    /// </summary>
    public DailyScheduledTriggerFilter(TriggerFilterType scheduleType) : base(scheduleType)
    {
    }

    public DateTime? StartTime { get; set; }

    public ScheduledTriggerFilterRunType RunType { get; set; }

    public DailyScheduledTriggerInterval Interval { get; set; }
    public short? HourInterval { get; set; }
    public short? MinuteInterval { get; set; }
}
