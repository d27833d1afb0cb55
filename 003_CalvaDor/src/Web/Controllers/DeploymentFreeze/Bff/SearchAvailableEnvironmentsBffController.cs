/*
 * Handles POST deploymentfreezes/environment-search, reading a
 * SearchAvailableEnvironmentsBffRequest from the body and returning the mediator's response.
 * IgnoreApi keeps the endpoint out of the API explorer.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.DeploymentFreeze.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class SearchAvailableEnvironmentsBffController(IMediator mediator) : SystemScopedBffController
    {
        /// <summary>
        /// The search input arrives in the body, yet it is sent with mediator.Request, the same
        /// call the GET endpoints use.
        /// </summary>
        [HttpPost("deploymentfreezes/environment-search")]
        public async Task<SearchAvailableEnvironmentsBffResponse> SearchAvailableEnvironmentsBff(
            [FromBody] SearchAvailableEnvironmentsBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
