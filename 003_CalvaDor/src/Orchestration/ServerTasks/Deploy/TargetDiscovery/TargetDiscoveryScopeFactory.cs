/*
 * Builds the TargetDiscoveryScope for one planned action. It combines the given space and project
 * names with the environment, tenant, target roles and action variables held by the plan's
 * discovery context.
 */
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public static class TargetDiscoveryScopeFactory
{
    public static TargetDiscoveryScope CreateForPlannedAction(
        string spaceName,
        string projectName,
        IExecutionPlanDiscoveryContext context,
        PlannedAction plannedAction)
    {
        // May be null; GetHealthCheckContainerDefinition treats that as having no container.
        var actionVariables = context.GetVariablesForPlannedAction(plannedAction);
        return new TargetDiscoveryScope(
            spaceName,
            context.EnvironmentName,
            projectName,
            context.TenantName,
            context.GetTargetRoles(plannedAction).ToArray(),
            WorkerPoolId: plannedAction.WorkerPoolId?.Value,
            HealthCheckContainerDefinition: GetHealthCheckContainerDefinition(actionVariables));
    }

    /// <summary>
    /// Returns a container only when both the image and the feed variables are set. A null
    /// dictionary, or either value missing, gives null, so an image without a feed is ignored.
    /// </summary>
    static FeedImage? GetHealthCheckContainerDefinition(Octostache.VariableDictionary? variableDictionary)
    {
        if (variableDictionary is null)
            return null;

        var image = variableDictionary.Get(KnownVariables.Action.Container.Image);
        var feed = variableDictionary.Get(KnownVariables.Action.Container.Feed);

        if (image is not null && feed is not null)
            return new FeedImage(image, feed);

        return null;
    }
}
