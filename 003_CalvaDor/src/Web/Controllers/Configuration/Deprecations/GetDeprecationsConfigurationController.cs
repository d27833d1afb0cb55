/*
 * Handles GET deprecationsconfiguration. The bound request goes through the mediator's Request
 * path, and only the DeprecationsConfigurationResource inside the
 * GetDeprecationsConfigurationResponse is returned as the body, so callers never see the response
 * wrapper.
 */
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;
using Octopus.Core.Features.Deprecations;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Deprecations
{
    /// <summary>
    /// Marks this controller with DeprecationsConfigurationFeatureToggle through the FeatureToggle
    /// attribute. What happens when the toggle is off is decided by that attribute, not here.
    /// </summary>
    [FeatureToggle(typeof(DeprecationsConfigurationFeatureToggle))]
    public class GetDeprecationsConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetDeprecationsConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The awaited mediator response is unwrapped inline, so a null response would throw here
        /// before anything reaches the caller.
        /// </summary>
        [HttpGet("deprecationsconfiguration")]
        public async Task<Core.Resources.DeprecationsConfigurationResource> GetDeprecationsConfiguration(GetDeprecationsConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetDeprecationsConfigurationRequest, GetDeprecationsConfigurationResponse>(request, cancellationToken)).DeprecationsConfigurationResource;
    }
}
