/*
 * Serves GET projects/{projectId}/tenanted-dashboard, binding query values into a
 * GetTenantedProjectDashboardBffRequest and returning whatever the mediator produces for it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Dashboard.Bff
{
    [ApiController]
    public class GetTenantedProjectDashboardBffController(IMediator mediator) : SpaceScopedBffController
    {
        [HttpGet("projects/{projectId}/tenanted-dashboard")]
        [DataVersionCacheEnabled]
        public async Task<GetTenantedProjectDashboardBffResponse> GetTenantedProjectDashboardBff(
            [FromQuery]
            [StringDelimitedByCommaSupportEnabled(nameof(GetTenantedProjectDashboardBffRequest.SelectedTags), nameof(GetTenantedProjectDashboardBffRequest.SelectedTenants))]
            GetTenantedProjectDashboardBffRequest request, CancellationToken cancellationToken)
            => await mediator.Request(request, cancellationToken);
    }
}
