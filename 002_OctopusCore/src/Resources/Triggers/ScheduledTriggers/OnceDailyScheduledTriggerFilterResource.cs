using System;

namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A schedule that runs once at the start time on each of the chosen days.
    /// </summary>
    public class OnceDailyScheduledTriggerFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.OnceDailySchedule;
        public DateTime StartTime { get; set; }
        public DaysOfWeek DaysOfWeek { get; set; }
        public string? Timezone { get; set; }
    }
}
