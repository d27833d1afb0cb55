/*
 * Creates an authentication token for a user's email using the given support link signing key.
 */
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated
{
    public interface ISupportLinkAuthTokenCreator
    {
        string CreateAuthenticationToken(SupportLinkPublishingSigningKey signingKey, string userEmail);
    }
}
