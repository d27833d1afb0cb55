/*
 * Serves GET configuration/feature-toggles, passing the bound request to the mediator and
 * returning the full GetFeatureToggleConfigurationResponse unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration
{
    /// <summary>
    /// Like the expired-toggles controller, this one is hidden from ApiExplorer. It does not appear
    /// in generated API documentation, although requests to it are still routed.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetFeatureToggleConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetFeatureToggleConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("configuration/feature-toggles")]
        public async Task<GetFeatureToggleConfigurationResponse> GetFeatureToggleConfiguration(GetFeatureToggleConfigurationRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
