/*
 * Turns a scheduled trigger filter resource into a cron expression string.
 */
using Octopus.Core.Resources.Triggers.ScheduledTriggers;

namespace CalvaDor.Web.Api.Rules
{
    public interface IScheduledTriggerFilterToCronExpressionConverter
    {
        string GetCronExpression(ScheduledTriggerFilterResource resource);
    }
}
