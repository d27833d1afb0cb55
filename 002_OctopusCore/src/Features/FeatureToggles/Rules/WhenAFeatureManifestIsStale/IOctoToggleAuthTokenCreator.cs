/*
 * Produces an authentication token string from a FeatureTogglePublishingSigningKey in one
 * synchronous call.
 */
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale
{
    public interface IOctoToggleAuthTokenCreator
    {
        string CreateAuthenticationToken(FeatureTogglePublishingSigningKey signingKey);
    }
}
