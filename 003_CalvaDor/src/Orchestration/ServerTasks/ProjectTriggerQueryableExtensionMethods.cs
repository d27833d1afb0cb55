// Query filter for project triggers by filter type, as the feed and git trigger loaders call it: written from those calls.
using System;
using System.Linq;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;

namespace CalvaDor.Orchestration.ServerTasks;

static class ProjectTriggerQueryableExtensionMethods
{
    /// <summary>
    /// Filters on the stored trigger type, which ProjectTrigger derives from its filter type (the
    /// schedule filter types all share the Scheduled trigger type).
    /// </summary>
    public static IQueryable<ProjectTrigger> FilterModelsByTriggerFilterType(this IQueryable<ProjectTrigger> query, TriggerFilterType filterType)
    {
        var triggerType = filterType switch
        {
            TriggerFilterType.MachineFilter => TriggerTypes.AutoDeploy,
            TriggerFilterType.DailySchedule
                or TriggerFilterType.DaysPerWeekSchedule
                or TriggerFilterType.DaysPerMonthSchedule
                or TriggerFilterType.CronExpressionSchedule
                or TriggerFilterType.OnceDailySchedule
                or TriggerFilterType.ContinuousDailySchedule => TriggerTypes.Scheduled,
            TriggerFilterType.FeedFilter => TriggerTypes.Feed,
            TriggerFilterType.GitFilter => TriggerTypes.Git,
            _ => throw new ArgumentOutOfRangeException(nameof(filterType), filterType, "Trigger filter type not supported")
        };
        return query.Where(t => t.TriggerType == triggerType);
    }
}
