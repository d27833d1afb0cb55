/*
 * Lists deployment target tags for GET deploymenttargettags. The bound request goes through the
 * mediator's Request call, and its response is returned whole.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentTargetTags.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.DeploymentTargetTags;

public class GetDeploymentTargetTagsController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("deploymenttargettags")]
    public async Task<GetDeploymentTargetTagsResponse> GetDeploymentTargetTags([StringDelimitedByCommaSupportEnabled(nameof(GetDeploymentTargetTagsRequest.Tags))]
        GetDeploymentTargetTagsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetTagsRequest, GetDeploymentTargetTagsResponse>(request, cancellationToken);
        return response;
    }
}
