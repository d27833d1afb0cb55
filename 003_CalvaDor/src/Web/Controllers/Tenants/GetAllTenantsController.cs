/*
 * Serves GET tenants/all by sending the bound request through the mediator. It returns the tenants
 * as a plain array, whereas the tenants endpoint returns a ResourceCollection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Caching.DataVersion;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class GetAllTenantsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllTenantsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tenants/all")]
        [DataVersionCacheEnabled(typeof(Tenant), typeof(TagSet))]
        public async Task<TenantResource[]> GetAllTenants([StringDelimitedByCommaSupportEnabled(nameof(GetAllTenantsRequest.Ids), nameof(GetAllTenantsRequest.ProjectId), nameof(GetAllTenantsRequest.Tags), nameof(GetAllTenantsRequest.IsDisabled))]GetAllTenantsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Tenants;
        }
    }
}
