/*
 * Serves GET deploymentfreezes/{deploymentFreezeId}, binding the route values into a
 * GetDeploymentFreezeDetailBffRequest and returning the mediator's response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentFreeze.Bff
{
    /// <summary>
    /// IgnoreApi keeps this endpoint out of the API explorer, so it does not appear in generated
    /// API descriptions such as Swagger.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetDeploymentFreezeDetailBffController(IMediator mediator) : SystemScopedBffController
    {
        [HttpGet("deploymentfreezes/{deploymentFreezeId}")]
        public async Task<GetDeploymentFreezeDetailBffResponse> GetDeploymentFreezeDetailBff(
            [FromRoute] GetDeploymentFreezeDetailBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
