/*
 * Creates a feature toggle under a project by passing the bound CreateFeatureToggleCommand to the
 * mediator's Do and returning the FeatureToggleResource it yields. The class-level FeatureToggle
 * attribute ties the whole controller to FeatureTogglesFeatureToggle.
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
    public class CreateFeatureToggleController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public CreateFeatureToggleController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// POST with projectId in the route; the command is passed to the mediator as bound, with
        /// nothing changed here.
        /// </summary>
        [HttpPost("projects/{projectId}/featuretoggles")]
        public async Task<FeatureToggleResource> CreateFeatureToggle(CreateFeatureToggleCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<CreateFeatureToggleCommand, FeatureToggleResource>(command, cancellationToken);
        }
    }
}
