/*
 * Converts a scheduled trigger filter into a cron expression string.
 */
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;

namespace Octopus.Core.Converters
{
    public interface IScheduledTriggerFilterToCronExpressionConverter
    {
        string GetCronExpression(ScheduleTriggerFilter resource);
    }
}
