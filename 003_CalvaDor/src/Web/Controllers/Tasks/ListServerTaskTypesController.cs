/*
 * Lists the known server task types at GET tasks/tasktypes. AllowAnonymous lets unauthenticated
 * callers reach this action. The mediator's response is unwrapped to its read-only list of
 * TaskTypeResource items, which becomes the response body.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class ListServerTaskTypesController : MixedScopedApiController
{
    readonly IMediator mediator;
    public ListServerTaskTypesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("tasks/tasktypes")]
    [AllowAnonymous]
    public async Task<IReadOnlyList<TaskTypeResource>> ListServerTaskTypes(ListServerTaskTypesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<ListServerTaskTypesRequest, ListServerTaskTypesResponse>(request, cancellationToken);
        return response.Resources;
    }
}
