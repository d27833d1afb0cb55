/*
 * Serves GET deploymentTargetTags/{tag} by sending the bound request through the mediator's
 * Request call and returning the response object unchanged as the body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DeploymentTargetTags;

public class GetDeploymentTargetTagByTagController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("deploymentTargetTags/{tag}")]
    public async Task<GetDeploymentTargetTagByTagResponse> GetDeploymentTargetTagByTag(GetDeploymentTargetTagByTagRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetTagByTagRequest, GetDeploymentTargetTagByTagResponse>(request, cancellationToken);
        // The whole response object is returned rather than one member of it, so any change to
        // that type changes what clients receive.
        return response;
    }
}
