/*
 * Exposes an HTTP POST endpoint that activates the pending signing key named by the id route
 * segment, sending the bound command through the mediator's Do pipeline. The class carries the
 * same feature-toggle attribute as the generate and verify endpoints, so its availability is tied
 * to that toggle.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Signing;

[FeatureToggle(typeof(GitHubAppForSelfHostedOctopusInstancesFeatureToggle))]
public class ActivatePendingSigningKeyController : SystemScopedApiController
{
    /// <summary>
    /// Supplied through the constructor and used only by the single action below.
    /// </summary>
    readonly IMediator mediator;

    public ActivatePendingSigningKeyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("signingkeys/pending/{id}/activate/v1")]
    public async Task<ActivatePendingSigningKeyResponseV1> ActivatePendingSigningKey(ActivatePendingSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        return await mediator.Do<ActivatePendingSigningKeyCommandV1, ActivatePendingSigningKeyResponseV1>(command, cancellationToken);
    }
}
