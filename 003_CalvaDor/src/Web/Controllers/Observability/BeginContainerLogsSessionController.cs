/*
 * Starts a container-logs session. POST observability/logs/sessions binds the command and passes
 * it with the request's cancellation token to the mediator's Do. The mediator's response is
 * returned unchanged as the body, with no checks or mapping in this controller.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Observability;

public class BeginContainerLogsSessionController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public BeginContainerLogsSessionController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("observability/logs/sessions")]
    public async Task<BeginContainerLogsSessionResponse> BeginContainerLogsSession(BeginContainerLogsSessionCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do<BeginContainerLogsSessionCommand, BeginContainerLogsSessionResponse>(command, cancellationToken);
    }
}
