/*
 * Serves GET tenants/summaries in a space-scoped BFF controller hidden from API descriptions. The
 * bound request goes to the mediator, and its response is returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetTenantsSummariesBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsSummariesBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// Unlike the system-scoped summaries endpoint on the same route, this action marks no
        /// properties for the comma-delimited binder.
        /// </summary>
        [HttpGet("tenants/summaries")]
        public async Task<GetTenantsSummariesBffResponse> GetTenantsSummariesBff(GetTenantsSummariesBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
