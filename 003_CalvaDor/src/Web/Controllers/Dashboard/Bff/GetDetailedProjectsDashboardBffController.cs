/*
 * Serves GET projects/dashboard/detailed: query-string values bind into a
 * GetDetailedProjectsDashboardBffRequest, which is passed unchanged to the mediator, and the
 * mediator's response is returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Dashboard.Bff
{
    [ApiController]
    public class GetDetailedProjectsDashboardBffController(IMediator mediator) : SpaceScopedBffController
    {
        /// <summary>
        /// The controller does no work of its own, and the cancellation token is passed along with
        /// the request so the mediator can stop early.
        /// </summary>
        [HttpGet("projects/dashboard/detailed")]
        [DataVersionCacheEnabled]
        public async Task<GetDetailedProjectsDashboardBffResponse> GetDetailedProjectsDashboardBff([FromQuery] GetDetailedProjectsDashboardBffRequest request,
                                                                                                   CancellationToken cancellationToken)
            => await mediator.Request(request, cancellationToken);
    }
}
