/*
 * Deletes one deployment target by ID and publishes a deleted event while running inside the
 * target's space context. Handle passes all the work as a callback to the space context switcher
 * and resolves the store, resource mapper and mediator from the lifetime scope that the switcher
 * supplies, not from the constructor. The target is loaded, logged by name, removed, mapped to a
 * resource and announced with the Api deletion reason.
 */
using Autofac;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class DeleteDeploymentTargetCommandHandler : IHandleCommand<DeleteDeploymentTargetCommand, DeleteDeploymentTargetResponse>
    {
        readonly ILogger logger;
        readonly ISpaceContextSwitcher spaceContextSwitcher;

        public DeleteDeploymentTargetCommandHandler(
            ILogger logger,
            ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.logger = logger;
            this.spaceContextSwitcher = spaceContextSwitcher;
        }

        public async Task<DeleteDeploymentTargetResponse> Handle(DeleteDeploymentTargetCommand command, CancellationToken cancellationToken)
        {
            // The spaceContextSwitcher is required here so that the publish occurs within the space context (which then allows any observer to use that space context without it having to be set)
            return await spaceContextSwitcher.PerformInSpaceContext(command.SpaceId, async (ILifetimeScope scope, CancellationToken ct) =>
            {
                var deploymentTargetDocumentStore = scope.Resolve<IDocumentStore<DeploymentTarget, string>>();
                var resourceCreator =  scope.Resolve<ICreateMachineResourceFromDeploymentTarget>();
                var mediator = scope.Resolve<IMediator>();
                
                // The entity is loaded first because its name is needed for the log and its data
                // is needed for the resource built after removal.
                var deploymentTarget = await deploymentTargetDocumentStore.GetAsync(command.Id, ct);

                logger.Information("Removing deployment target {DeploymentTargetName}.", deploymentTarget.Name);

                // The resource is built from the loaded entity, which is still in memory after it
                // has been removed from the store.
                await deploymentTargetDocumentStore.Remove(deploymentTarget, cancellationToken);
                
                // Publish a removal event for other services to observe.
                var resource = await resourceCreator.Create(deploymentTarget, ct);
                var deploymentTargetDeletedEvent = new DeploymentTargetDeletedEvent(resource, DeploymentTargetDeletionReason.Api);
                await mediator.Publish(deploymentTargetDeletedEvent, ct);
               
                // The response carries no data; completing without an exception is the result.
                return new DeleteDeploymentTargetResponse();
            }, cancellationToken);
        }
    }
}
