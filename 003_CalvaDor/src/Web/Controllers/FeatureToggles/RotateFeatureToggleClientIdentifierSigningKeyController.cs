/*
 * Rotates the signing key for a project's feature toggle client identifiers: the bound
 * RotateFeatureToggleClientIdentifierSigningKeyCommand goes to the mediator's Do, and its response
 * is returned unchanged. The controller is marked with the FeatureToggle attribute for
 * FeatureTogglesFeatureToggle and keeps only the injected mediator.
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
    public class RotateFeatureToggleClientIdentifierSigningKeyController : SpaceScopedApiController
    {
        readonly IMediator mediator;

        public RotateFeatureToggleClientIdentifierSigningKeyController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// A POST to a fixed segment under the project's featuretoggles path, with projectId as the
        /// only route value.
        /// </summary>
        [HttpPost("projects/{projectId}/featuretoggles/rotate-client-identifier-signing-key")]
        public async Task<RotateFeatureToggleClientIdentifierSigningKeyResponse> RotateFeatureToggleClientIdentifierSigningKey(RotateFeatureToggleClientIdentifierSigningKeyCommand command,
            CancellationToken cancellationToken)
        {
            return await mediator.Do<RotateFeatureToggleClientIdentifierSigningKeyCommand, RotateFeatureToggleClientIdentifierSigningKeyResponse>(command, cancellationToken);
        }
    }
}
