/*
 * Creates HttpClient instances aimed at the configured AI proxy, either bare or with a bearer
 * token. Create builds on CreateWithoutAuthorization and then adds a token freshly minted by the
 * token creator for the given signing key.
 */
using System.Net.Http;
using Octopus.Core.Model.Signing;
using Octopus.Core.Http;
using CalvaDor.Extensibility.HostServices.AI;

namespace Octopus.Core.Features.AI
{
    public class AIProxyHttpClientFactory : IAIProxyHttpClientFactory
    {
        private readonly IAIProxyAuthTokenCreator authTokenCreator;
        private readonly IOctopusHttpClientFactory httpClientFactory;
        private readonly IAIProxyConfiguration aiProxyConfiguration;

        public AIProxyHttpClientFactory(
            IAIProxyAuthTokenCreator authTokenCreator,
            IOctopusHttpClientFactory httpClientFactory,
            IAIProxyConfiguration aiProxyConfiguration)
        {
            this.authTokenCreator = authTokenCreator;
            this.httpClientFactory = httpClientFactory;
            this.aiProxyConfiguration = aiProxyConfiguration;
        }

        public HttpClient CreateWithoutAuthorization()
        {
            var proxyUrl = aiProxyConfiguration.GetProxyUrl();
            var httpClient = httpClientFactory.CreateClient();
            // The proxy URL must be an absolute URI string, because this Uri constructor throws
            // when it cannot parse the value as one.
            httpClient.BaseAddress = new System.Uri(proxyUrl);
            return httpClient;
        }

        public HttpClient Create(AIProxySigningKey signingKey)
        {
            var httpClient = CreateWithoutAuthorization();

            var authToken = authTokenCreator.CreateAuthenticationToken(signingKey);
            // The token is added once as a default header, so every request this client sends
            // reuses the same token, which has a five-minute lifetime.
            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {authToken}");

            return httpClient;
        }
    }
}
