/*
 * Builds the scope that one target discovery run works within for a planned action. It loads the
 * space and project documents by id to get their names. It takes the environment, tenant and
 * target roles from the discovery context. It also picks up the action's worker pool and an
 * optional health check container from the action's variables.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Projects;
using PlannedAction = Octopus.Core.ExecutionsV2.Planning.PlannedAction;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class FROZEN_TargetDiscoveryScopeFactory : IFROZEN_TargetDiscoveryScopeFactory
{
    readonly IDocumentStore<Space, string> spaceDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;

    public FROZEN_TargetDiscoveryScopeFactory(IDocumentStore<Space, string> spaceDocumentStore, IDocumentStore<Project, string> projectDocumentStore)
    {
        this.spaceDocumentStore = spaceDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<TargetDiscoveryScope> CreateForPlannedAction(IExecutionPlanDiscoveryContext context, PlannedAction plannedAction, CancellationToken cancellationToken)
    {
        // The two loads are awaited one after the other. The context's space id must be set,
        // because reading Value on an empty nullable throws.
        var space = await spaceDocumentStore.GetAsync(context.SpaceId.Value, cancellationToken);
        var project = await projectDocumentStore.GetAsync(context.ProjectId.Value, cancellationToken);

        var variableDictionary = context.GetVariablesForPlannedAction(plannedAction);

        return new TargetDiscoveryScope(
            space.Name,
            context.EnvironmentName,
            project.Name,
            context.TenantName,
            context.GetTargetRoles(plannedAction).ToArray(),
            plannedAction.WorkerPoolId?.Value,
            GetHealthCheckContainerDefinition(variableDictionary));
    }

    /// <summary>
    /// Returns a feed image only when both the container image and container feed variables are
    /// present. A null dictionary, or either value missing, yields null, and the scope then carries
    /// no health check container.
    /// </summary>
    FeedImage? GetHealthCheckContainerDefinition(VariableDictionary? variableDictionary)
    {
        if (variableDictionary is null)
        {
            return null;
        }

        var healthCheckContainerImage = variableDictionary.Get(KnownVariables.Action.Container.Image);
        var healthCheckContainerFeed = variableDictionary.Get(KnownVariables.Action.Container.Feed);

        // The Container Image and Container Feed must be specified to use a Health check container during target discovery
        if (healthCheckContainerImage is not null && healthCheckContainerFeed is not null)
        {
            return new FeedImage(healthCheckContainerImage, healthCheckContainerFeed);
        }

        return null;
    }
}
