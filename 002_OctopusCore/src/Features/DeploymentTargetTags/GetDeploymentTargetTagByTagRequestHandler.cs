using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;

namespace Octopus.Core.Features.DeploymentTargetTags;

/// <summary>
/// When we need to retrieve a deployment target tag this will find that tag for the provided <see cref="GetDeploymentTargetTagByTagRequest"/>
/// If the tag is not found in the current space an EntityNotFoundException will be thrown.
/// </summary>
internal class GetDeploymentTargetTagByTagRequestHandler : IHandleRequest<GetDeploymentTargetTagByTagRequest, GetDeploymentTargetTagByTagResponse>
{
    private readonly IReadOnlyDocumentStore<Model.DeploymentTargetTags.DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore;

    public GetDeploymentTargetTagByTagRequestHandler(IReadOnlyDocumentStore<Model.DeploymentTargetTags.DeploymentTargetTag, DeploymentTargetTagId> deploymentTargetTagStore)
    {
        this.deploymentTargetTagStore = deploymentTargetTagStore;
    }

    public async Task<GetDeploymentTargetTagByTagResponse> Handle(GetDeploymentTargetTagByTagRequest request, CancellationToken cancellationToken)
    {
        // The incoming string is converted to the tag id type so the comparison below matches the
        // stored Tag value.
        var requestedTag = request.Tag.ToDeploymentTargetTagId();
        // Filtering on SpaceId keeps the lookup inside the caller's space even though the store is
        // not space-scoped here.
        var deploymentTargetTag = await deploymentTargetTagStore.Query()
            .Where(tag => tag.Tag == requestedTag && tag.SpaceId == request.SpaceId)
            .FirstOrDefaultAsync(cancellationToken);

        // An unknown tag throws instead of returning null, so callers never receive an empty
        // response.
        if (deploymentTargetTag == null)
            throw new EntityNotFoundException($"The deployment target tag '{request.Tag}' was not found in the current space context");

        return new GetDeploymentTargetTagByTagResponse(deploymentTargetTag.Tag, deploymentTargetTag.SpaceId);
    }
}
