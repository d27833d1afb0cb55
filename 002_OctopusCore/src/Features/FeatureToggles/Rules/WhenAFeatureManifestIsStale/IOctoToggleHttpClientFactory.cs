/*
 * Hands out HttpClient instances: Create takes an optional signing key, and
 * CreateWithoutAuthorization takes no key.
 */
using System.Net.Http;
using Octopus.Core.Model.Signing;

#nullable enable
namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale
{
    public interface IOctoToggleHttpClientFactory
    {
        HttpClient Create(FeatureTogglePublishingSigningKey? signingKey);
        HttpClient CreateWithoutAuthorization();
    }
}
