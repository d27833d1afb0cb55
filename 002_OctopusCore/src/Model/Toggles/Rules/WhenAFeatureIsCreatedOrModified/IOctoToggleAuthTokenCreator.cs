/*
 * Declares creating an authentication token string from a signing key.
 */
namespace Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified
{
    public interface IOctoToggleAuthTokenCreator
    {
        string CreateAuthenticationToken(FeatureTogglePublishingSigningKey signingKey);
    }
}
