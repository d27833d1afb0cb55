/*
 * Serves PUT tenants/{id} by sending the bound ModifyTenantCommand through mediator.Do. It returns
 * the updated TenantResource from the response's Resource property.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.MessageContracts;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Web.Controllers.Tenants
{
    public class ModifyTenantController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyTenantController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Only PUT is mapped for this route, unlike the variable and logo endpoints, which also
        /// take POST.
        /// </summary>
        [HttpPut("tenants/{id}")]
        public async Task<TenantResource> ModifyTenant(ModifyTenantCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            return response.Resource;
        }
    }
}
