/*
 * Serves GET tenants/tag-test by sending the bound request's TenantIds and Tags to the mediator.
 * The reply is a dictionary from tenant id to tag test result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Tenants;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class TestTenantTagController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public TestTenantTagController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        [HttpGet("tenants/tag-test")]
        public async Task<IDictionary<TenantId, TagTestResult>> TestTenantTag([StringDelimitedByCommaSupportEnabled(nameof(TestTenantTagRequest.TenantIds), nameof(TestTenantTagRequest.Tags))]TestTenantTagRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only TenantsWithMatchingTags is taken from the response. It is serialized as an
            // object keyed by TenantId.
            return response.TenantsWithMatchingTags;
        }
    }
}
