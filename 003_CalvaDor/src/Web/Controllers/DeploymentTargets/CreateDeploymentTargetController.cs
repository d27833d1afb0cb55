/*
 * Creates a deployment target on POST machines. The command runs through the mediator's Do call,
 * and the machine in the response is sent back as a Created result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class CreateDeploymentTargetController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpPost("machines")]
    public async Task<CreatedResult<MachineResource>> CreateDeploymentTarget(CreateDeploymentTargetCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<CreateDeploymentTargetCommand, CreateDeploymentTargetResponse>(command, cancellationToken);

        // The location is the machine's Self link passed through Url.Content, which resolves a
        // leading ~ against the application's base path.
        return this.Created(
            Url.Content(response.Machine.Links["Self"].ToString()),
            response.Machine);
    }
}
