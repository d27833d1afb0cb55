/*
 * Handles POST deploymentfreezes/tenant-connected-projects, reading a
 * GetTenantConnectedProjectsBffRequest from the body and returning the mediator's answer
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentFreeze.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetTenantConnectedProjectsBffController(IMediator mediator) : SystemScopedBffController
    {
        /// <summary>
        /// Although this is a POST, the action goes through mediator.Request, the same call the GET
        /// endpoints use, not Do. The endpoint is also ignored by the API explorer.
        /// </summary>
        [HttpPost("deploymentfreezes/tenant-connected-projects")]
        public async Task<GetTenantConnectedProjectsBffResponse> GetTenantConnectedProjectsBff(
            [FromBody] GetTenantConnectedProjectsBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
