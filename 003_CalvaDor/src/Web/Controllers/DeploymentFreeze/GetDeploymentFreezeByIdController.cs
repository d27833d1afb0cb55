/*
 * Serves GET deploymentfreezes/{id}, binding route values into a GetDeploymentFreezeByIdRequest
 * and returning the mediator's response unchanged. This is the path the create endpoint's location
 * refers to.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DeploymentFreeze
{
    public class GetDeploymentFreezeByIdController(IMediator mediator) : SystemScopedApiController
    {
        [HttpGet("deploymentfreezes/{id}")]
        public async Task<GetDeploymentFreezeByIdResponse> GetDeploymentFreezeById(
            [FromRoute] GetDeploymentFreezeByIdRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
