/*
 * Accepts PUT or POST on tenants/{id}/variables and runs the bound command through mediator.Do. It
 * returns the TenantVariables member of the resulting response.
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
    public class ModifyVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both verbs route here, so a POST and a PUT with the same command body have the same
        /// effect.
        /// </summary>
        [HttpPut("tenants/{id}/variables")]
        [HttpPost("tenants/{id}/variables")]
        public async Task<TenantVariableResource> ModifyVariablesByTenantId(ModifyVariablesByTenantIdCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // The reply is the tenant's variable resource as given in the command's response, so
            // callers get the result without a second GET.
            return response.TenantVariables;
        }
    }
}
