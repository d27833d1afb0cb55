// Query filter for project triggers by filter type, as the trigger validator and the feed and git trigger loaders call it: written from those calls.
using System.Linq;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Core.Model.Projects.ProjectTrigger;

public static class ProjectTriggerQueryableExtensionMethods
{
    /// <summary>
    /// Filters on the stored trigger type, which ProjectTrigger derives from its filter type (the
    /// schedule filter types all share the Scheduled trigger type).
    /// </summary>
    public static IQueryable<ProjectTrigger> FilterModelsByTriggerFilterType(this IQueryable<ProjectTrigger> query, TriggerFilterType filterType)
    {
        var triggerType = ProjectTrigger.TriggerTypeFor(filterType);
        return query.Where(t => t.TriggerType == triggerType);
    }
}
