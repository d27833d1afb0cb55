/*
 * Handles POST tenants by passing the bound CreateTenantCommand to the mediator. It answers with a
 * created result whose location comes from the new tenant's Self link and whose body is that
 * tenant.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class CreateTenantController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateTenantController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("tenants")]
        public async Task<CalvaDor.Extensibility.Web.Extensions.CreatedResult<TenantResource>> CreateTenant(CreateTenantCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // Url.Content rewrites a Self link that begins with ~ so it starts at the
            // application's path base, and leaves other links as they are. The same TenantResource
            // is also sent as the response body.
            return Created(Url.Content(response.Tenant.Links["Self"].ToString()), response.Tenant);
        }
    }
}
