/*
 * Fetches a single feature toggle of a project by slug, sending the bound GetFeatureToggleRequest
 * through the mediator's Request and returning the resulting FeatureToggleResource directly.
 * Access is tied to FeatureTogglesFeatureToggle by the class attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.FeatureToggles;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    [FeatureToggle(typeof(FeatureTogglesFeatureToggle))]
    public class GetFeatureToggleController : SpaceScopedApiController
    {
        IMediator mediator;

        public GetFeatureToggleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The toggle is addressed by slug here, whereas the delete route uses Id.
        /// </summary>
        [HttpGet("projects/{projectId}/featuretoggles/{slug}")]
        public async Task<FeatureToggleResource> GetFeatureToggle(GetFeatureToggleRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request<GetFeatureToggleRequest, FeatureToggleResource>(request, cancellationToken);
        }
    }
}
