/*
 * Serves GET tenants/overview in a space-scoped BFF controller hidden from API descriptions. It
 * passes the bound request to the mediator and returns its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetTenantsOverviewBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsOverviewBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// FilterByTags and FilterByExcludedTags are named for the comma-delimited binder; no other
        /// request properties are listed.
        /// </summary>
        [HttpGet("tenants/overview")]
        public async Task<GetTenantsOverviewBffResponse> GetTenantsOverviewBff([StringDelimitedByCommaSupportEnabled(nameof(GetTenantsOverviewBffRequest.FilterByTags), nameof(GetTenantsOverviewBffRequest.FilterByExcludedTags))] GetTenantsOverviewBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
