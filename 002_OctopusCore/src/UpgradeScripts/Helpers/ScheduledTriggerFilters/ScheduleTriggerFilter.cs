/*
 * A base for schedule filters that passes the filter type to TriggerFilter and adds timezone, cron
 * and run-time fields.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters
{
    public abstract class ScheduleTriggerFilter : TriggerFilter
    {
        protected ScheduleTriggerFilter(TriggerFilterType scheduleType) : base(scheduleType)
        {
        }

        public string Timezone { get; set; } = null!;
        public string CronExpression { get; set; } = null!;
        /// <summary>
        /// The getter is internal, so only this assembly can read it, while any code can set it.
        /// </summary>
        public DateTime? NextScheduledRun { internal get; set; }
        public DateTime LastRun { get; set; }
    }
}
