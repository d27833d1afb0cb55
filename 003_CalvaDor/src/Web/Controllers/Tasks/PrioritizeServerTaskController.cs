/*
 * Prioritizes a server task via POST tasks/{id}/prioritize. The command goes through the mediator,
 * and its PrioritizeServerTaskResponse is awaited and discarded, so the action returns no body.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class PrioritizeServerTaskController : MixedScopedApiController
{
    readonly IMediator mediator;
    public PrioritizeServerTaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("tasks/{id}/prioritize")]
    public async Task PrioritizeServerTask(PrioritizeServerTaskCommand command, CancellationToken cancellationToken)
    {
        await mediator.Do<PrioritizeServerTaskCommand, PrioritizeServerTaskResponse>(command, cancellationToken);
    }
}
