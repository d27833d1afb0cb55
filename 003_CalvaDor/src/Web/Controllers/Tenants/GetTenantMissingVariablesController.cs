/*
 * Serves GET tenants/variables-missing by forwarding the bound request to the mediator. It returns
 * the TenantsMissingVariables array from the mediator's response.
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
    public class GetTenantMissingVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetTenantMissingVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This literal route sits beside tenants/{id}. ASP.NET Core routing ranks literal segments
        /// ahead of parameters, so variables-missing is not taken as a tenant id.
        /// </summary>
        [HttpGet("tenants/variables-missing")]
        public async Task<TenantsMissingVariablesResource[]> GetTenantMissingVariables(GetTenantMissingVariablesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.TenantsMissingVariables;
        }
    }
}
