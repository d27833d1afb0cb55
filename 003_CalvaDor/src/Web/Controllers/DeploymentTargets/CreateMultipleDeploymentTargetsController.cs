/*
 * Creates several deployment targets in one POST machines/createmultiple call by handing the
 * command to the mediator's Do call, which yields the created machines as an array. Unlike the
 * other machine controllers here, it derives from SpaceScopedApiController. ApiExplorerSettings
 * hides it from the generated API description.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

[ApiExplorerSettings(IgnoreApi = true)]
public class CreateMultipleDeploymentTargetsController(IMediator mediator) : SpaceScopedApiController
{
    [HttpPost("machines/createmultiple")]
    public async Task<CreatedResult<MachineResource[]>> CreateMultipleDeploymentTargets(CreateMultipleDeploymentTargetsCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CreateMultipleDeploymentTargetsCommand, MachineResource[]>(command, cancellationToken);
        return this.Created(string.Empty, response);
    }
}
