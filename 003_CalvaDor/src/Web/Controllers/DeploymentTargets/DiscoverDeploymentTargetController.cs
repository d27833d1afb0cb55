/*
 * Answers GET machines/discover by sending the request through the mediator's Request call. It
 * returns only the response's Resource, typed as MachineBasedResource, so other members of the
 * response never reach the client.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Web.Controllers.DeploymentTargets;

public class DiscoverDeploymentTargetController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("machines/discover")]
    public async Task<MachineBasedResource> DiscoverDeploymentTarget(DiscoverDeploymentTargetRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<DiscoverDeploymentTargetRequest, DiscoverDeploymentTargetResponse>(request, cancellationToken);
        return response.Resource;
    }
}
