/*
 * Changes a server task's state through POST tasks/{id}/state. The bound command is dispatched
 * through the mediator as a command. The task resource carried in the response is unwrapped and
 * returned to the caller.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Microsoft.AspNetCore.Mvc;

namespace CalvaDor.Web.Controllers.Tasks;

public class ModifyServerTaskStateController : MixedScopedApiController
{
    readonly IMediator mediator;
    public ModifyServerTaskStateController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpPost("tasks/{id}/state")]
    public async Task<TaskResource> ModifyServerTaskState(ModifyServerTaskStateCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyServerTaskStateCommand, ModifyServerTaskStateResponse>(command, cancellationToken);
        return response.Resource;
    }
}
