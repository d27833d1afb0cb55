/*
 * Serves GET calvadornodes/summary. It passes the bound request to the mediator and returns only
 * the cluster summary resource taken from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CalvaDorNodes
{
    public class GetCalvaDorNodesSummaryController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetCalvaDorNodesSummaryController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "summary" segment outranks the "{id}" parameter in the by-id route, so this
        /// path is never read as a node ID.
        /// </summary>
        [HttpGet("calvadornodes/summary")]
        public async Task<CalvaDorClusterSummaryResource> GetCalvaDorNodesSummary(
            GetCalvaDorNodesSummaryRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetCalvaDorNodesSummaryRequest, GetCalvaDorNodesSummaryResponse>(request, cancellationToken);
            return response.CalvaDorNodeSummaryResource;
        }
    }
}
