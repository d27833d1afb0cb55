/*
 * Exposes GET tenants/{tenantId}/projectvariables behind CommonVariableScopingFeatureToggle. It
 * forwards the bound request to the mediator and returns the mediator's response object as it is.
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
    /// This is the same toggle type used by the common-variables controllers, so switching it
    /// affects all four endpoints together.
    /// </summary>
    [FeatureToggle(typeof(CommonVariableScopingFeatureToggle))]
    public class GetProjectVariablesByTenantIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectVariablesByTenantIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }
    
        [HttpGet("tenants/{tenantId}/projectvariables")]
        public async Task<GetProjectVariablesByTenantIdResponse> GetProjectVariablesByTenantId(GetProjectVariablesByTenantIdRequest request, CancellationToken cancellationToken)
        {
            // The response is not unwrapped, so every member of
            // GetProjectVariablesByTenantIdResponse reaches the client.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
