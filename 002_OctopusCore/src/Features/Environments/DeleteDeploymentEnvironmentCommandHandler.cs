/*
 * Handles deletion of a static deployment environment. It loads the document by the command's id,
 * removes it, and only after that publishes a deleted domain event carrying the command's space id
 * and environment id. If loading or removal throws, no event is published.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Events;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments;

public class DeleteDeploymentEnvironmentCommandHandler : IHandleCommand<DeleteDeploymentEnvironmentCommand, DeleteDeploymentEnvironmentResponse>
{
    readonly IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
    readonly IDomainEventBroker domainEventBroker;

    public DeleteDeploymentEnvironmentCommandHandler(
        IDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
        IDomainEventBroker domainEventBroker)
    {
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.domainEventBroker = domainEventBroker;
    }

    public async Task<DeleteDeploymentEnvironmentResponse> Handle(DeleteDeploymentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        // The API spec says you get a 400 if you try to delete a non-static environment, so either an exception will be thrown or
        // we delete the environment
        var environment = await deploymentEnvironmentDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        // Removal runs before publishing, so listeners to the deleted event only hear about
        // environments whose removal call has already completed.
        await deploymentEnvironmentDocumentStore.Remove(environment, cancellationToken, true);

        // The event is built from the command's ids, not from the loaded document.
        await domainEventBroker.Publish(
            new DeploymentEnvironmentDeletedDomainEvent(command.SpaceId, command.Id),
            cancellationToken);

        return new DeleteDeploymentEnvironmentResponse();
    }
}
