/*
 * Returns the live status for a project and environment. Two GET templates reach one action, one
 * untenanted and one adding tenants/{tenantId}. The bound request passes through the mediator's
 * Request, and its response is returned unchanged, with no logic in this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class GetLiveStatusController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetLiveStatusController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("projects/{projectId}/environments/{environmentId}/untenanted/livestatus")]
    [HttpGet("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/livestatus")]
    public async Task<GetLiveStatusResponse> GetLiveStatus( GetLiveStatusRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetLiveStatusRequest, GetLiveStatusResponse>(request, cancellationToken);
    }
}
