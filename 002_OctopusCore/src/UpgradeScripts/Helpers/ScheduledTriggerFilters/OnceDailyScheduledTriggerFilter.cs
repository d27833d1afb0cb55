/*
 * A schedule filter of type OnceDailySchedule, holding a start time and a DaysOfWeek value.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

public class OnceDailyScheduledTriggerFilter : ScheduleTriggerFilter
{
    public OnceDailyScheduledTriggerFilter() : base(TriggerFilterType.OnceDailySchedule)
    {
    }

    public DateTime StartTime { get; set; }
    public DaysOfWeek DaysOfWeek { get; set; }
}
