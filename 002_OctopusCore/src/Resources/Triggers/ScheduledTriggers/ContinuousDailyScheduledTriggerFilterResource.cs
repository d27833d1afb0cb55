using System;

namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A schedule that repeats at the interval between RunAfter and RunUntil on each of the chosen
    /// days.
    /// </summary>
    public class ContinuousDailyScheduledTriggerFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.ContinuousDailySchedule;
        public DateTime RunAfter { get; set; }
        public DateTime RunUntil { get; set; }
        public DailyScheduledTriggerInterval Interval { get; set; }
        public short? HourInterval { get; set; }
        public short? MinuteInterval { get; set; }
        public DaysOfWeek DaysOfWeek { get; set; }
        public string? Timezone { get; set; }
    }
}
