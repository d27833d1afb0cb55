/*
 * Produces a client identifier for a project on POST, forwarding the bound
 * GenerateClientIdentifierCommand to the mediator's Do and returning its
 * GenerateClientIdentifierResponse unchanged. The controller carries the FeatureToggle attribute
 * for FeatureTogglesFeatureToggle and holds only the injected mediator.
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
    public class GenerateClientIdentifierController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public GenerateClientIdentifierController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal generate-client-identifier segment after featuretoggles makes this a
        /// separate POST path from the create action at projects/{projectId}/featuretoggles.
        /// </summary>
        [HttpPost("projects/{projectId}/featuretoggles/generate-client-identifier")]
        public async Task<GenerateClientIdentifierResponse> GenerateClientIdentifier(GenerateClientIdentifierCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<GenerateClientIdentifierCommand, GenerateClientIdentifierResponse>(command, cancellationToken);
        }
    }
}
