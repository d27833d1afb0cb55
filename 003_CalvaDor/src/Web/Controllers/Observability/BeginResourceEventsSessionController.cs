/*
 * Starts a resource-events session. POST observability/events/sessions binds the command and
 * passes it with the request's cancellation token to the mediator's Do. The mediator's response is
 * returned unchanged as the body, and no validation or mapping happens in this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.Events;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class BeginResourceEventsSessionController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public BeginResourceEventsSessionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("observability/events/sessions")]
    public async Task<BeginResourceEventsSessionResponse> BeginResourceEventsSession(
        BeginResourceEventsSessionCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<BeginResourceEventsSessionCommand, BeginResourceEventsSessionResponse>(
            command, cancellationToken);
    }
}
