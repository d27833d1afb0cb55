/*
 * Answers load-balancer pings for a node over GET and HEAD, and neither needs authentication. Both
 * actions send the same request through the mediator's Request and read IsAvailable from the
 * response. When IsAvailable is false they set status 418; otherwise the default success status
 * stands. GET also returns the ping resource as the body, while HEAD returns no body at all.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.CalvaDorNodes;

public class PingCalvaDorNodeController : SystemScopedApiController
{
    readonly IMediator mediator;

    public PingCalvaDorNodeController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("calvadornodes/ping")]
    [AllowAnonymous]
    [SwaggerResponse(StatusCodes.Status418ImATeapot, Description = "Indicates that the node is draining or offline")]
    public async Task<LoadBalancerPingResource> PingCalvaDorNode(PingCalvaDorNodeRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<PingCalvaDorNodeRequest, PingCalvaDorNodeResponse>(request, cancellationToken);

        if (!response.IsAvailable)
        {
            // The status is set on Response before returning, so the serialized resource still
            // goes out as the body but carries 418 instead of 200.
            Response.StatusCode = StatusCodes.Status418ImATeapot;
        }

        return response.Resource;
    }

    //NOTE: This is here only for maintaining client compatibility
    [HttpHead("calvadornodes/ping")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [AllowAnonymous]
    [SwaggerResponse(StatusCodes.Status418ImATeapot, Description = "Indicates that the node is draining or offline")]
    public async Task PingCalvaDorNodeHeadersOnly(PingCalvaDorNodeRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<PingCalvaDorNodeRequest, PingCalvaDorNodeResponse>(request, cancellationToken);

        if (!response.IsAvailable)
        {
            // Only the status reports availability here, since the HEAD action returns no body.
            Response.StatusCode = StatusCodes.Status418ImATeapot;
        }
    }
}
