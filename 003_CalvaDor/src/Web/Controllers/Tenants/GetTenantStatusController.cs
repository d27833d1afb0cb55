/*
 * Serves GET tenants/status by sending the bound request through the mediator and returning its
 * MultiTenancyStatus resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class GetTenantStatusController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTenantStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Like variables-missing and tag-test, this literal segment outranks the {id} parameter
        /// route in ASP.NET Core routing.
        /// </summary>
        [HttpGet("tenants/status")]
        public async Task<MultiTenancyStatusResource> GetTenantStatus(GetTenantStatusRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only MultiTenancyStatus reaches the client, and other response members are
            // discarded.
            return response.MultiTenancyStatus;
        }
    }
}
