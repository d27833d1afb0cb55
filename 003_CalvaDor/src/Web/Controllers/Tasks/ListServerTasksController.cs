/*
 * Serves GET tasks, the listing of server tasks filtered by the bound request. It returns the
 * ResourceCollection unwrapped from the mediator's ListServerTasksResponse.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Web.Infrastructure.Binders;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class ListServerTasksController : MixedScopedApiController
{
    readonly IMediator mediator;
    public ListServerTasksController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The binder attribute names Ids, Name and States as request properties whose values may
    /// arrive as one comma-delimited string, for example ids=a,b giving two ids.
    /// </summary>
    [HttpGet("tasks")]
    public async Task<ResourceCollection<TaskResource>> ListServerTasks([StringDelimitedByCommaSupportEnabled(nameof(ListServerTasksRequest.Ids), nameof(ListServerTasksRequest.Name), nameof(ListServerTasksRequest.States))] ListServerTasksRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<ListServerTasksRequest, ListServerTasksResponse>(request, cancellationToken);
        return response.Resource;
    }
}
