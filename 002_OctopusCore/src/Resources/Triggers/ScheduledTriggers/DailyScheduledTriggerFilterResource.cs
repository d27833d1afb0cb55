using System;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;

namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A schedule that runs once a day, once an hour or every few minutes, from an optional start
    /// time, in the given time zone.
    /// </summary>
    public class DailyScheduledTriggerFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.DailySchedule;
        public DateTime? StartTime { get; set; }
        public ScheduledTriggerFilterRunType RunType { get; set; }
        public DailyScheduledTriggerInterval Interval { get; set; }
        public short? HourInterval { get; set; }
        public short? MinuteInterval { get; set; }
        public string? Timezone { get; set; }
    }
}
