namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A daily schedule that runs only on the weekdays set to true.
    /// </summary>
    public class DaysPerWeekScheduledTriggerFilterResource : DailyScheduledTriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.DaysPerWeekSchedule;
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
    }
}
