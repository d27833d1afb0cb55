/*
 * Accepts PUT or POST on tenants/{tenantId}/commonvariables behind
 * CommonVariableScopingFeatureToggle. The bound command is dispatched through mediator.Do, and the
 * mediator's response object is returned as it is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Tenants
{
    [FeatureToggle(typeof(CommonVariableScopingFeatureToggle))]
    public class ModifyCommonVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyCommonVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        /// <summary>
        /// Both verb attributes map to this one action, so PUT and POST behave identically.
        /// </summary>
        [HttpPut("tenants/{tenantId}/commonvariables")]
        [HttpPost("tenants/{tenantId}/commonvariables")]
        public async Task<ModifyCommonVariablesByTenantIdResponse> ModifyCommonVariablesByTenantId(ModifyCommonVariablesByTenantIdCommand command, CancellationToken cancellationToken)
        {
            // Do is used because this is a command; the matching read endpoint goes through
            // Request.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
