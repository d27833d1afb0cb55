/*
 * A scheduled trigger runs either at a scheduled time or continuously.
 */
namespace Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters
{
    public enum ScheduledTriggerFilterRunType
    {
        ScheduledTime,
        Continuously
    }
}
