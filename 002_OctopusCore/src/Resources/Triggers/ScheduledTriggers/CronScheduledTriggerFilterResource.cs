namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    /// <summary>
    /// A schedule given as a cron expression, read in the given time zone.
    /// </summary>
    public class CronScheduledTriggerFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.CronExpressionSchedule;
        public string? CronExpression { get; set; }
        public string? Timezone { get; set; }
    }
}
