/*
 * Serves GET projects/dashboard/initial by binding the query string into a
 * GetInitialProjectsDashboardBffRequest and returning the mediator's response for it unchanged.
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
    public class GetInitialProjectsDashboardBffController(IMediator mediator) : SpaceScopedBffController
    {
        /// <summary>
        /// This endpoint has the same shape as the detailed dashboard endpoint, including the
        /// DataVersionCacheEnabled attribute. Only the route and the message types differ.
        /// </summary>
        [HttpGet("projects/dashboard/initial")]
        [DataVersionCacheEnabled]
        public async Task<GetInitialProjectsDashboardBffResponse> GetInitialProjectsDashboardBff([FromQuery] GetInitialProjectsDashboardBffRequest request,
                                                                                                 CancellationToken cancellationToken)
            => await mediator.Request(request, cancellationToken);
    }
}
