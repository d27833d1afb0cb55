/*
 * Serves GET tenantvariables/all by sending the bound request through the mediator. It returns
 * only the TenantVariableResources array from the mediator's response.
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
    public class GetAllTenantVariablesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetAllTenantVariablesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("tenantvariables/all")]
        public async Task<TenantVariableResource[]> GetAllTenantVariables(GetAllTenantVariablesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only this array is serialized, so any other members of the response object are left
            // out of the reply.
            return response.TenantVariableResources;
        }
    }
}
