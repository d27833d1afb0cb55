/*
 * Exposes GET tenants/{tenantId}/commonvariables behind CommonVariableScopingFeatureToggle. It
 * passes the bound request to the mediator and returns the mediator's response unchanged.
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
    /// <summary>
    /// The class-level toggle covers the single action below. The same toggle type also guards the
    /// project-variables controllers and the controllers that modify common and project variables.
    /// </summary>
    [FeatureToggle(typeof(CommonVariableScopingFeatureToggle))]
    public class GetCommonVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetCommonVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        [HttpGet("tenants/{tenantId}/commonvariables")]
        public async Task<GetCommonVariablesByTenantIdResponse> GetCommonVariablesByTenantId(GetCommonVariablesByTenantIdRequest request, CancellationToken cancellationToken)
        {
            // Unlike most tenant endpoints here, the whole response object is the body, not one
            // property of it.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
