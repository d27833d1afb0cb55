/*
 * Serves GET tenants/summaries from a system-scoped BFF controller, passing the bound request to
 * the mediator and returning its response unchanged. GetTenantsSummariesBffController uses the
 * same route template under a space-scoped base class.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    public class GetAllTenantSummariesAcrossAllSpacesBffController : SystemScopedBffController
    {
        readonly IMediator mediator;

        public GetAllTenantSummariesAcrossAllSpacesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// Ids, FilterByProjectIds, FilterByTags and FilterByExcludedTags are named for the
        /// comma-delimited binder. Using nameof keeps those strings in step with property renames.
        /// </summary>
        [HttpGet("tenants/summaries")]
        public async Task<GetAllTenantSummariesAcrossAllSpacesBffResponse> GetAllTenantSummariesAcrossAllSpacesBff([StringDelimitedByCommaSupportEnabled(nameof(GetAllTenantSummariesAcrossAllSpacesBffRequest.Ids), nameof(GetAllTenantSummariesAcrossAllSpacesBffRequest.FilterByProjectIds), nameof(GetAllTenantSummariesAcrossAllSpacesBffRequest.FilterByTags), nameof(GetAllTenantSummariesAcrossAllSpacesBffRequest.FilterByExcludedTags))] GetAllTenantSummariesAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
