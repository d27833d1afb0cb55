/*
 * Hands out one OpenID Connect configuration manager per issuer string and keeps them in a
 * thread-safe dictionary for the provider's lifetime. Each manager points at the issuer's
 * well-known discovery document. It fetches that document with an HTTP client from the injected
 * factory and parses it with the injected retriever.
 */
using System.Collections.Concurrent;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Http;

namespace Octopus.Core.Infrastructure.Signing
{
    public class IssuerOpenIdConnectConfigurationProvider : IIssuerOpenIdConnectConfigurationProvider
    {
        readonly IConfigurationRetriever<OpenIdConnectConfiguration> configRetriever;
        readonly IOctopusHttpClientFactory httpClientFactory;

        readonly ConcurrentDictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>
            configurationByIssuer = new();

        public IssuerOpenIdConnectConfigurationProvider(IConfigurationRetriever<OpenIdConnectConfiguration> configRetriever, IOctopusHttpClientFactory httpClientFactory)
        {
            this.configRetriever = configRetriever;
            this.httpClientFactory = httpClientFactory;
        }

        public BaseConfigurationManager GetConfigurationManager(string issuer)
        {
            // A trailing slash is trimmed before the discovery path is appended, so an issuer
            // ending in "/" does not produce a double slash before ".well-known".
            return configurationByIssuer.GetOrAdd(issuer,
                new ConfigurationManager<OpenIdConnectConfiguration>($"{issuer.TrimEnd('/')}/.well-known/openid-configuration",
                    configRetriever, new HttpDocumentRetriever(httpClientFactory.CreateClient())));
        }
    }
}
