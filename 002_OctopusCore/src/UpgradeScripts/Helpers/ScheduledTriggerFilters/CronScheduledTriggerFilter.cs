/*
 * A schedule filter of type CronExpressionSchedule that adds no fields of its own.
 */
namespace Octopus.Core.UpgradeScripts.Helpers.ScheduledTriggerFilters;

public class CronScheduledTriggerFilter : ScheduleTriggerFilter
{
    public CronScheduledTriggerFilter() : base(TriggerFilterType.CronExpressionSchedule)
    {
    }
}
