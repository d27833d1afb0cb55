/*
 * Serves GET tenants by passing the bound request to the mediator. It returns the
 * ResourceCollection of tenants from the response, whereas tenants/all returns a bare array.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class GetTenantsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTenantsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tenants")]
        public async Task<ResourceCollection<TenantResource>> GetTenants([StringDelimitedByCommaSupportEnabled(nameof(GetTenantsRequest.Ids), nameof(GetTenantsRequest.ProjectId), nameof(GetTenantsRequest.Tags), nameof(GetTenantsRequest.IsDisabled))]GetTenantsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Tenants;
        }
    }
}
