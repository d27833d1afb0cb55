/*
 * Creates an HTTP client from the factory and, when a user name is given, sets default
 * authentication on every request it sends.
 */
using System.Net.Http;

namespace Octopus.Core.Http
{
    public static class IOctopusHttpClientFactoryExtensions
    {
        public static HttpClient CreateClient(this IOctopusHttpClientFactory clientFactory, string userName, string password)
        {
            var client = clientFactory.CreateClient();
            // A null or empty user name returns the client with no header. A whitespace-only name
            // is not empty, so it goes on and may take the Token branch.
            if (string.IsNullOrEmpty(userName))
            {
                return client;
            }

            client.DefaultRequestHeaders.AddAuthenticationHeader(userName, password);
            return client;
        }
    }
}
