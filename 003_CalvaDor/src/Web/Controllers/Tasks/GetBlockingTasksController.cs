/*
 * Serves GET tasks/{id}/blockedby by sending the bound request to the mediator as a query and
 * returning its response object unchanged. The ApiExplorerSettings attribute keeps this endpoint
 * out of generated API descriptions, though it stays routable.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetBlockingTasksController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetBlockingTasksController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [ApiExplorerSettings(IgnoreApi = true)]
    [HttpGet("tasks/{id}/blockedby")]
    public async Task<GetBlockingTasksResponse> GetBlockingTasks(GetBlockingTasksRequest request, CancellationToken cancellationToken)
    {
        return await mediator.Request<GetBlockingTasksRequest, GetBlockingTasksResponse>(request, cancellationToken);
    }
}
