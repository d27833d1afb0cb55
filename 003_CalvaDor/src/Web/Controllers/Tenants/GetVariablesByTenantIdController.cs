/*
 * Serves GET tenants/{id}/variables by asking the mediator for that tenant's variables. It returns
 * the TenantVariables member of the mediator's response.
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
    public class GetVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        [HttpGet("tenants/{id}/variables")]
        public async Task<TenantVariableResource> GetVariablesByTenantId(GetVariablesByTenantIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // A single TenantVariableResource is returned here, whereas tenantvariables/all
            // returns an array of them.
            return response.TenantVariables;
        }
    }
}
