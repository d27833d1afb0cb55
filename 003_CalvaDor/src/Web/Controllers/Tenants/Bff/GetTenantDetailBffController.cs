/*
 * Serves GET tenants/detail/{tenantId} in a space-scoped BFF controller hidden from API
 * descriptions. The bound GetTenantDetailBffRequest goes to the mediator, and its response is
 * returned unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants.Bff
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetTenantDetailBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantDetailBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The request is the action's only data parameter, so tenantId can reach the handler only
        /// through it.
        /// </summary>
        [HttpGet("tenants/detail/{tenantId}")]
        public async Task<GetTenantDetailBffResponse> GetTenantDetailBff(GetTenantDetailBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
