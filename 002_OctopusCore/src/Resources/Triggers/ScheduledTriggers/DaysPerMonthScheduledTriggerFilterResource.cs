using System;
using DayOfWeek = CalvaDor.MessageContracts.Features.ProjectTriggers.DayOfWeek;

namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A monthly schedule: on a date of the month, or on an ordinal weekday such as the second
    /// Tuesday, as MonthlyScheduleType says.
    /// </summary>
    public class DaysPerMonthScheduledTriggerFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.DaysPerMonthSchedule;
        public MonthlyScheduleType MonthlyScheduleType { get; set; }
        public DateTime StartTime { get; set; }
        public string? Timezone { get; set; }
        public string? DateOfMonth { get; set; }
        public string? DayNumberOfMonth { get; set; }
        public DayOfWeek? DayOfWeek { get; set; }
    }
}
