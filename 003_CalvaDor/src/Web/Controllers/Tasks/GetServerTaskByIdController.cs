/*
 * Looks up a single server task for GET tasks/{id}. The request is sent through the mediator as a
 * query rather than a command. Only the ServerTask resource is unwrapped from the response and
 * returned as the body, so callers never see the response wrapper.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class GetServerTaskByIdController: MixedScopedApiController
{
    readonly IMediator mediator;
    public GetServerTaskByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("tasks/{id}")]
    public async Task<TaskResource> GetServerTaskById(GetServerTaskByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetServerTaskByIdRequest, GetServerTaskByIdResponse>(request, cancellationToken);
        return response.ServerTask;
    }
}
