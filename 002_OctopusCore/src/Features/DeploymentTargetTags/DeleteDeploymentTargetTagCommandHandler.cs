/*
 * Deletes one deployment target tag in response to a command. The handler finds the tag by name
 * within the command's space. It refuses to delete a tag that is missing or still linked to
 * deployment targets, and otherwise removes it from the document store. Failures surface as
 * exceptions, not through the empty response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using Octopus.Core.Model.DeploymentTargetTags;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;

namespace Octopus.Core.Features.DeploymentTargetTags;

/// <summary>
/// Delete a <see cref="DeploymentTargetTag"/> value from the <see cref="IDocumentStore{DeploymentTargetTag, DeploymentTargetTagId}"/>
/// </summary>
public class DeleteDeploymentTargetTagCommandHandler : IHandleCommand<DeleteDeploymentTargetTagCommand, DeleteDeploymentTargetTagResponse>
{
    private readonly IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore;

    public DeleteDeploymentTargetTagCommandHandler(IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore)
    {
        this.deploymentTargetTagStore = deploymentTargetTagStore;
    }

    public async Task<DeleteDeploymentTargetTagResponse> Handle(DeleteDeploymentTargetTagCommand command, CancellationToken cancellationToken)
    {
        // Matching on both Tag and SpaceId keeps a same-named tag in another space from being
        // found; no match yields null.
        var deploymentTargetTag = await deploymentTargetTagStore.Query()
            .Where(tag => tag.Tag == command.Tag && tag.SpaceId == command.SpaceId)
            .FirstOrDefaultAsync(cancellationToken);

        if (deploymentTargetTag == null)
            throw new EntityNotFoundException($"The deployment target tag '{command.Tag}' cannot be deleted as it was not found in the current space context.");

        // Checked only after the null test; a tag with even one associated target is kept and the
        // call throws.
        if (deploymentTargetTag.DeploymentTargets.Count > 0)
            throw new DomainException($"Cannot delete the deployment target tag '{command.Tag}' as it is still associated with deployment targets.");

        await deploymentTargetTagStore.Remove(deploymentTargetTag, cancellationToken, true);

        return new DeleteDeploymentTargetTagResponse();
    }
}
