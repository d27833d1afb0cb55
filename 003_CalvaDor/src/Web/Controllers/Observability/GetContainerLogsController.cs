/*
 * Reads container logs for a session. GET observability/logs/sessions/{sessionId} sends the bound
 * request through the mediator's Request and returns its response unchanged. The path extends the
 * observability/logs/sessions route that the session-starting POST uses.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class GetContainerLogsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetContainerLogsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("observability/logs/sessions/{sessionId}")]
    public async Task<GetContainerLogsResponse> GetContainerLogs(
        GetContainerLogsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetContainerLogsRequest, GetContainerLogsResponse>(
            request, cancellationToken);
    }
}
