/*
 * Serves GET dashboard/dynamic in the same way as the plain dashboard endpoint. Query values bind
 * into a GetDynamicDashboardRequest, the mediator resolves it, and only the Dashboard property of
 * the response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Dashboard.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Controllers.Dashboard
{

    [ApiController]
    public class GetDynamicDashboardController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetDynamicDashboardController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [HttpGet("dashboard/dynamic")]
        [DataVersionCacheEnabled]
        [SwaggerResponse(200, Type = typeof(DashboardResource), Description = "Successful response")]
        public async Task<DashboardResource> GetDynamicDashboard([FromQuery][StringDelimitedByCommaSupportEnabled(nameof(GetDynamicDashboardRequest.Projects), nameof(GetDynamicDashboardRequest.Environments))] GetDynamicDashboardRequest request, [FromQuery] CancellationToken cancellationToken)
            => (await mediator.Request(request, cancellationToken)).Dashboard;
    }
}
