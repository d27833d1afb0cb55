/*
 * Creates HttpClient instances aimed at the support link service. The base address comes from an
 * environment variable, or a built-in default when the variable is unset. Create adds a bearer
 * token from ISupportLinkAuthTokenCreator to the client.
 */
using Octopus.Core.Model.Signing;
using Octopus.Core.Http;

namespace Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated
{
    public class SupportLinkHttpClientFactory : ISupportLinkHttpClientFactory
    {
        private readonly ISupportLinkAuthTokenCreator authTokenCreator;
        private readonly IOctopusHttpClientFactory httpClientFactory;

        public SupportLinkHttpClientFactory(ISupportLinkAuthTokenCreator authTokenCreator, IOctopusHttpClientFactory httpClientFactory)
        {
            this.authTokenCreator = authTokenCreator;
            this.httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// The environment variable is read on every call, so changing it affects the next client
        /// created.
        /// </summary>
        public HttpClient CreateWithoutAuthorization()
        {
            var url = Environment.GetEnvironmentVariable("Octopus__SupportLink__Url")
                      ?? "https://supportlink.example";
            var httpClient = httpClientFactory.CreateClient();
            httpClient.BaseAddress = new Uri(url);
            return httpClient;
        }

        /// <summary>
        /// Each call makes a new token that lasts five minutes, so a client should be used within
        /// that time. The header is set on the client's DefaultRequestHeaders, so every request
        /// from that client sends it.
        /// </summary>
        public HttpClient Create(SupportLinkPublishingSigningKey signingKey, string userEmail)
        {
            var httpClient = CreateWithoutAuthorization();

            var token = authTokenCreator.CreateAuthenticationToken(signingKey, userEmail);

            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);

            return httpClient;
        }
    }
}
