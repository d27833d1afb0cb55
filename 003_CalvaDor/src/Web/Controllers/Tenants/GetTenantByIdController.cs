/*
 * Serves GET tenants/{id} by asking the mediator for the bound GetTenantByIdRequest. It returns
 * the Resource property of the mediator's response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class GetTenantByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTenantByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tenants/{id}")]
        public async Task<TenantResource> GetTenantById(GetTenantByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // The response wrapper is unwrapped, so callers receive the TenantResource alone.
            return response.Resource;
        }
    }
}
