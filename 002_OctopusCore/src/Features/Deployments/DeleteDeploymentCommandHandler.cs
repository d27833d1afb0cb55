/*
 * Deletes a deployment by id: the document is loaded, removed through the deployment store, and an
 * empty response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Deployments;

namespace Octopus.Core.Features.Deployments;

public class DeleteDeploymentCommandHandler : IHandleCommand<DeleteDeploymentCommand, DeleteDeploymentResponse>
{
    /// <summary>
    /// Keyed by deployment id, this one store both loads and removes the document.
    /// </summary>
    readonly IDocumentStore<Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore;

    public DeleteDeploymentCommandHandler(IDocumentStore<Model.Projects.Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore)
    {
        this.deploymentDocumentStore = deploymentDocumentStore;
    }

    public async Task<DeleteDeploymentResponse> Handle(DeleteDeploymentCommand command, CancellationToken cancellationToken)
    {
        // The document is fetched first because Remove takes the deployment itself rather than its
        // id.
        var deployment = await deploymentDocumentStore.GetAsync(command.Id, cancellationToken);
        // The database store's DeleteRelatedDocumentsDocumentStoreDecorator also processes the
        // related changes that this removal causes (Remove takes no cascade switch).
        await deploymentDocumentStore.Remove(deployment, cancellationToken);

        // The response carries no data, so callers learn nothing from it beyond the call
        // completing.
        return new DeleteDeploymentResponse();
    }
}
