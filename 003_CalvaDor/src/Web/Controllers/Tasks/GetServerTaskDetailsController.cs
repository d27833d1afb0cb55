/*
 * Returns the details of one server task at GET tasks/{id}/details. It queries the mediator and
 * unwraps the Resource property, so callers receive a TaskDetailsResource rather than the
 * mediator's full GetServerTaskDetailsResponse wrapper.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetServerTaskDetailsController : MixedScopedApiController
{
    readonly IMediator mediator;
    public GetServerTaskDetailsController(IMediator mediator)
    {
        this.mediator = mediator;
    }
        
    [HttpGet("tasks/{id}/details")]
    public async Task<TaskDetailsResource> GetServerTaskDetails(GetServerTaskDetailsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetServerTaskDetailsRequest, GetServerTaskDetailsResponse>(request, cancellationToken);
        return response.Resource;
    }
}
