/*
 * Deletes a deployment freeze by loading the document for the command's id and passing that
 * document to the store's Remove. It returns an empty response and carries no data about the
 * deleted freeze.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.DeploymentFreezes;

public class DeleteDeploymentFreezeCommandHandler
    : IHandleCommand<DeleteDeploymentFreezeCommand, DeleteDeploymentFreezeResponse>
{
    readonly IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;

    public DeleteDeploymentFreezeCommandHandler(IDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore)
    {
        this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
    }

    public async Task<DeleteDeploymentFreezeResponse> Handle(DeleteDeploymentFreezeCommand command, CancellationToken cancellationToken)
    {
        // Remove takes the loaded document rather than the id, so the freeze is fetched first.
        var deploymentFreeze = await deploymentFreezeDocumentStore.GetAsync(command.Id, cancellationToken);
        await deploymentFreezeDocumentStore.Remove(deploymentFreeze, cancellationToken, true);
        return new DeleteDeploymentFreezeResponse();
    }
}
