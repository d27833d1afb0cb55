/*
 * Creates HTTP clients for support links, either without authorisation or authorised with a
 * signing key and user email.
 */
using System.Net.Http;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated
{
    public interface ISupportLinkHttpClientFactory
    {
        HttpClient CreateWithoutAuthorization();
        HttpClient Create(SupportLinkPublishingSigningKey signingKey, string userEmail);
    }
}
