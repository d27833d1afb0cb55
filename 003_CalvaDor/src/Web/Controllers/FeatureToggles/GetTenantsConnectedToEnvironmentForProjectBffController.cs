/*
 * Lists the tenants connected to one environment for a project, on a space-scoped BFF base. The
 * route template carries projectId and environmentId, and the bound request is sent through the
 * mediator with its response returned as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.FeatureToggles.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    public class GetTenantsConnectedToEnvironmentForProjectBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public GetTenantsConnectedToEnvironmentForProjectBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// No FeatureToggle attribute sits on this class, unlike the API-scoped toggle controllers.
        /// </summary>
        [HttpGet("projects/{projectId}/featuretoggles/environment/{environmentId}/tenants")]
        public async Task<GetTenantsConnectedToEnvironmentForProjectBffResponse> GetTenantsConnectedToEnvironmentForProjectBff(
            GetTenantsConnectedToEnvironmentForProjectBffRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request<GetTenantsConnectedToEnvironmentForProjectBffRequest, GetTenantsConnectedToEnvironmentForProjectBffResponse>(request, cancellationToken);
        }
    }
}
