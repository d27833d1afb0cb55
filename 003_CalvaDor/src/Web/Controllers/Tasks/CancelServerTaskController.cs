/*
 * Exposes a POST endpoint that cancels a server task. The bound command is dispatched through the
 * mediator as a command rather than a query. Only the task resource carried in the response is
 * returned to the caller, not the whole response object.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class CancelServerTaskController : MixedScopedApiController
{
    readonly IMediator mediator;
    public CancelServerTaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("tasks/{id}/cancel")]
    public async Task<TaskResource> CancelServerTask(CancelServerTaskCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CancelServerTaskCommand, CancelServerTaskResponse>(command, cancellationToken);
        return response.Resource;
    }
}
