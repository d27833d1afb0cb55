/*
 * Handles the command that creates a deployment target tag. It turns the command's tag text into a
 * tag id and pairs it with the command's space id. It adds the result to the injected document
 * store and then echoes the stored tag and space back in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using Octopus.Core.Model.DeploymentTargetTags;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;

namespace Octopus.Core.Features.DeploymentTargetTags
{
    public class CreateDeploymentTargetTagCommandHandler :
        IHandleCommand<CreateDeploymentTargetTagCommand, CreateDeploymentTargetTagResponse>
    {
        readonly IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore;

        public CreateDeploymentTargetTagCommandHandler(
            IDocumentStore<DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore)
        {
            this.deploymentTargetTagStore = deploymentTargetTagStore;
        }

        public async Task<CreateDeploymentTargetTagResponse> Handle(CreateDeploymentTargetTagCommand command,
            CancellationToken cancellationToken)
        {
            var tag = new DeploymentTargetTag(command.Tag.ToDeploymentTargetTagId(), command.SpaceId);
            await deploymentTargetTagStore.Add(tag, cancellationToken);

            // The response is built from the entity that was just added, not from the raw command,
            // so it reports the converted tag id value.
            return new CreateDeploymentTargetTagResponse(tag.Tag, tag.SpaceId);
        }
    }
}
