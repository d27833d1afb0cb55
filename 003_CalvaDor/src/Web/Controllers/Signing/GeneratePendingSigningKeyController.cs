/*
 * Exposes an HTTP POST endpoint that generates a new pending signing key through the mediator's Do
 * pipeline. It sits beside the signingkeys/pending/{id}/activate/v1 route, which takes a pending
 * key by id, and shares that endpoint's feature-toggle attribute.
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
public class GeneratePendingSigningKeyController : SystemScopedApiController
{
    /// <summary>
    /// Supplied through the constructor and used only by the single action below.
    /// </summary>
    readonly IMediator mediator;

    public GeneratePendingSigningKeyController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("signingkeys/pending/generate/v1")]
    public async Task<GeneratePendingSigningKeyResponseV1> GeneratePendingSigningKey(GeneratePendingSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        return await mediator.Do<GeneratePendingSigningKeyCommandV1, GeneratePendingSigningKeyResponseV1>(command, cancellationToken);
    }
}
