/*
 * Serves GET tasks/{id}/queued-behind for one server task. The bound request goes to the mediator
 * as a query. The Resources collection of task resources in the response becomes the body, keeping
 * the paged ResourceCollection shape that the plain task listing also returns.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetServerTaskQueuedBehindController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetServerTaskQueuedBehindController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("tasks/{id}/queued-behind")]
    public async Task<ResourceCollection<TaskResource>> GetServerTaskQueuedBehind(GetServerTaskQueuedBehindRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetServerTaskQueuedBehindRequest, GetServerTaskQueuedBehindResponse>(request, cancellationToken);
        return response.Resources;
    }
}
