/*
 * Handles POST deploymenttargettags by passing the bound command to the mediator's Do call. The
 * created tag comes back as a Created result, and its location is built from the command's space
 * ID and the response's tag.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DeploymentTargetTags;

public class CreateDeploymentTargetTagController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpPost("deploymenttargettags")]
    public async Task<CreatedResult<CreateDeploymentTargetTagResponse>> CreateDeploymentTargetTag(CreateDeploymentTargetTagCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CreateDeploymentTargetTagCommand, CreateDeploymentTargetTagResponse>(command, cancellationToken);

        // Example: SpaceId Spaces-1 and Tag web give the location
        // ~/api/Spaces-1/deploymenttargettags/web.
        return this.Created($"~/api/{command.SpaceId}/deploymenttargettags/{response.Tag}", response);
    }
}
