/*
 * Exposes an HTTP POST endpoint that verifies the signing keys by sending the bound command
 * through the mediator's Do pipeline. Like the generate and activate endpoints, it carries the
 * feature-toggle attribute, whereas the export, list, revoke and rotate endpoints carry
 * ExperimentalApi instead.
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
public class VerifySigningKeysController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpPost("signingkeys/verify/v1")]
    public async Task<VerifySigningKeysResponseV1> VerifySigningKeys(VerifySigningKeysCommandV1 command, CancellationToken cancellationToken)
    {
        return await mediator.Do<VerifySigningKeysCommandV1, VerifySigningKeysResponseV1>(command, cancellationToken);
    }
}
