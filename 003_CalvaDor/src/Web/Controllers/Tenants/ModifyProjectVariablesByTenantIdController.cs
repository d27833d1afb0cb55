/*
 * Accepts PUT or POST on tenants/{tenantId}/projectvariables behind
 * CommonVariableScopingFeatureToggle. It runs the bound command through mediator.Do and returns
 * the whole ModifyProjectVariablesByTenantIdResponse.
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
    public class ModifyProjectVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ModifyProjectVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        /// <summary>
        /// PUT and POST both reach this single action, so clients may use either verb with the same
        /// command body.
        /// </summary>
        [HttpPut("tenants/{tenantId}/projectvariables")]
        [HttpPost("tenants/{tenantId}/projectvariables")]
        public async Task<ModifyProjectVariablesByTenantIdResponse> ModifyProjectVariablesByTenantId(ModifyProjectVariablesByTenantIdCommand command, CancellationToken cancellationToken)
        {
            // Unlike the tenant variables endpoint, the response is returned without picking out
            // one member.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
