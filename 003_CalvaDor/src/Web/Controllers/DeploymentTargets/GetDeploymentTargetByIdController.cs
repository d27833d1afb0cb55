/*
 * Returns one deployment target for GET machines/{id}. The request goes through the mediator's
 * Request call, and only the response's Machine, a MachineResource, is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class GetDeploymentTargetByIdController(IMediator mediator)
    : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("machines/{id}")]
    public async Task<MachineResource> GetDeploymentTargetById(GetDeploymentTargetByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDeploymentTargetByIdRequest, GetDeploymentTargetByIdResponse>(request, cancellationToken);
        return response.Machine;
    }
}
