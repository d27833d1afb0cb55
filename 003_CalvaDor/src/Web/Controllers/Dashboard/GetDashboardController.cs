/*
 * Serves GET dashboard. The query string binds into a GetDashboardRequest and the mediator handles
 * it. Only the Dashboard property of the mediator's response is returned, which is the
 * DashboardResource type declared for Swagger.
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
    public class GetDashboardController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// The mediator is injected once through the constructor and used by the single action.
        /// </summary>
        readonly IMediator mediator;

        public GetDashboardController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        [HttpGet("dashboard")]
        [DataVersionCacheEnabled]
        [SwaggerResponse(200, Type = typeof(DashboardResource), Description = "Successful response")]
        public async Task<DashboardResource> GetDashboard([FromQuery][StringDelimitedByCommaSupportEnabled(nameof(GetDashboardRequest.SelectedTags), nameof(GetDashboardRequest.SelectedTenants))] GetDashboardRequest request, [FromQuery] CancellationToken cancellationToken)
            => (await mediator.Request(request, cancellationToken)).Dashboard;
    }
}
