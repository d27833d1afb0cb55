/*
 * Resolves the discovery handler for an action in three steps. First, the action type and version
 * select the execution handler. Next, that handler's deployment target type id selects the latest
 * registered type provider. Finally, the factory turns that provider into a discovery handler or
 * null. The command overload just unwraps its planned action.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public class TargetDiscoveryActionHandlerResolver : IActionHandlerResolver
{
    readonly IActionHandlerRegistry actionHandlerRegistry;
    readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
    readonly ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory;

    public TargetDiscoveryActionHandlerResolver(IActionHandlerRegistry actionHandlerRegistry, IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry, ITargetDiscoveryActionHandlerFactory discoveryActionHandlerFactory)
    {
        this.actionHandlerRegistry = actionHandlerRegistry;
        this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
        this.discoveryActionHandlerFactory = discoveryActionHandlerFactory;
    }

    public async Task<IActionHandler?> Resolve(ActionCommand command, CancellationToken cancellationToken)
    {
        return await Resolve(command.Action, cancellationToken);
    }

    public async Task<IActionHandler?> Resolve(PlannedAction plannedAction, CancellationToken cancellationToken)
    {
        var executionActionHandler = actionHandlerRegistry.GetHandler(plannedAction.ActionType, plannedAction.Version);
        // Only the latest provider for the type id is consulted, regardless of the action's own
        // version. The factory can still return null when that type offers no discovery.
        var deploymentTargetTypeProvider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(executionActionHandler.DeploymentTargetType.Id);
        return await discoveryActionHandlerFactory.Create(deploymentTargetTypeProvider, cancellationToken);
    }
}
