/*
 * Supplies HttpClient instances, either without authorization or configured from a signing key.
 */
using System.Net.Http;

namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public interface IOctoToggleHttpClientFactory
    {
        HttpClient CreateWithoutAuthorization();
        HttpClient Create(FeatureTogglePublishingSigningKey signingKey);
    }
}
