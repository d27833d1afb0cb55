/*
 * A daily filter of type DaysPerWeekSchedule that inherits the daily timing fields and adds one
 * flag per weekday.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

public class DaysPerWeekScheduledTriggerFilter : DailyScheduledTriggerFilter
{
    public DaysPerWeekScheduledTriggerFilter() : base(TriggerFilterType.DaysPerWeekSchedule)
    {
    }

    /// <summary>
    /// Each flag is independent; this code sets no rule on how many may be true.
    /// </summary>
    public bool Monday { get; set; }
    public bool Tuesday { get; set; }
    public bool Wednesday { get; set; }
    public bool Thursday { get; set; }
    public bool Friday { get; set; }
    public bool Saturday { get; set; }
    public bool Sunday { get; set; }
}
