/*
 * Exposes GET skunkworks/reticulate-splines behind a feature-toggle attribute. It binds a
 * SkunkworksCommand from the request and returns the SkunkworksResponse produced by the mediator's
 * Do call.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Skunkworks;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Features.Skunkworks.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration
{
    [FeatureToggle(typeof(SkunkworksFeatureToggle))]
    public class SkunkworksController : SystemScopedApiController
    {
        /// <summary>
        /// Holds the same text as the route on the action below. The attribute uses its own
        /// literal, so the two must be changed together to stay equal.
        /// </summary>
        public const string RouteTemplate = "skunkworks/reticulate-splines";

        readonly IMediator mediator;

        public SkunkworksController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("skunkworks/reticulate-splines")]
        public async Task<SkunkworksResponse> Skunkworks(SkunkworksCommand command, CancellationToken cancellationToken)
        {
            // This GET sends a command with Do, the call the PUT and POST controllers here use,
            // rather than with Request.
            return await mediator.Do(command, cancellationToken);
        }
    }
}
