/*
 * Handles POST deploymentfreezes/recurring-freeze-preview. The JSON body becomes a
 * GetRecurringFreezePreviewBffRequest, and the mediator answers it through Request.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentFreeze.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetRecurringFreezePreviewBffController(IMediator mediator) : SystemScopedBffController
    {
        /// <summary>
        /// The body is bound into the request, yet the call is a Request and not a Do. Like the
        /// other freeze BFF endpoints, this one is kept out of API explorer output.
        /// </summary>
        [HttpPost("deploymentfreezes/recurring-freeze-preview")]
        public async Task<GetRecurringFreezePreviewBffResponse> GetRecurringFreezePreviewBff(
            [FromBody] GetRecurringFreezePreviewBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
