/*
 * Reruns a server task at POST tasks/rerun/{id}. Here the id follows the rerun segment, unlike the
 * other task routes. The mediator handles the command, and the resulting task resource is
 * returned.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class RerunServerTaskController : MixedScopedApiController
{
    readonly IMediator mediator;
    public RerunServerTaskController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpPost("tasks/rerun/{id}")]
    public async Task<TaskResource> RerunServerTask(RerunServerTaskCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<RerunServerTaskCommand, RerunServerTaskResponse>(command, cancellationToken);
        return response.Resource;
    }
}
