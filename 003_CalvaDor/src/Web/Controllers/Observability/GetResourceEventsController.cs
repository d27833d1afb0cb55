/*
 * Reads resource events for a session. GET observability/events/sessions/{sessionId} sends the
 * bound request through the mediator's Request and returns its response unchanged. The path
 * extends the observability/events/sessions route used by the POST that begins events sessions.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class GetResourceEventsController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetResourceEventsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Gets the resource events (e.g. Kubernetes events) associated with a Kubernetes observability session.
    /// </summary>
    [HttpGet("observability/events/sessions/{sessionId}")]
    public async Task<GetResourceEventsResponse> GetResourceEvents(
        GetResourceEventsRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetResourceEventsRequest, GetResourceEventsResponse>(
            request, cancellationToken);
    }
}
