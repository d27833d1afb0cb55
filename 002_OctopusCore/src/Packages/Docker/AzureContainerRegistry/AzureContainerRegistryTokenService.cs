/*
 * Gets an Azure container registry access token for an OIDC-configured feed by chaining three HTTP
 * token exchanges. FetchCredentialsUsingOidc first generates a JWT for the feed's OIDC context. It
 * trades the JWT at the Microsoft identity platform for an Azure AD access token. It trades that
 * at the registry's /oauth2/exchange for a refresh token. It then trades the refresh token at
 * /oauth2/token for a scoped access token. Each step blocks on the shared HttpClient and throws on
 * failure, so credentials come back only when all three succeed.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Docker;
using Octopus.Data.Model;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry
{
    public class AzureContainerRegistryTokenService : IAzureContainerRegistryTokenService
    {
        private readonly HttpClient httpClient;
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        private readonly IFeedOidcContextProvider feedOidcContextProvider;

        private const string AcrUsername = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Space-separated scopes requested in the final exchange: catalog access plus pull and
        /// metadata-read on every repository.
        /// </summary>
        private const string AcrScope = "registry:catalog:* repository:*:pull repository:*:metadata_read";
        /// <summary>
        /// Scope requested in the first exchange; the token it yields is the one later posted to
        /// the registry's exchange endpoint.
        /// </summary>
        private const string AzureDefaultScope = "https://management.azure.com/.default";

        public AzureContainerRegistryTokenService(
            HttpClient httpClient,
            IOidcTokenGenerator oidcTokenGenerator,
            IFeedOidcContextProvider feedOidcContextProvider)
        {
            this.httpClient = httpClient;
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.feedOidcContextProvider = feedOidcContextProvider;
        }

        public TemporaryCredentials FetchCredentialsUsingOidc(AzureContainerRegistryFeed feed)
        {
            // Fails before any JWT is generated or request sent when the feed has no OIDC details.
            var oidc = feed.OidcDetails ?? throw new InvalidOperationException("OIDC authentication details are missing");
            var context = feedOidcContextProvider.CreateContext(feed);
            var fetchOidcTokenResponse =
                oidcTokenGenerator.GenerateOidcToken(context);
            var jwt = fetchOidcTokenResponse.Value.Token;

            // 1) Exchange JWT → AAD access token
            var aadToken = ExchangeJwtForAccessToken(jwt, oidc.ClientId, oidc.TenantId);

            // 2) Exchange AAD → ACR refresh token
            var acrRefreshToken = GetAcrRefreshToken(feed.FeedUri, aadToken, oidc.TenantId);

            // 3) Exchange refresh → ACR access token
            var acrAccessToken = GetAcrAccessToken(feed.FeedUri, acrRefreshToken);

            // 4) Return docker auth username + access token (used for docker login or API calls)
            return new TemporaryCredentials
            {
                Username = AcrUsername,
                Password = acrAccessToken.ToSensitiveString(),
                RegistryUri = feed.FeedUri
            };
        }

        /// <summary>
        /// Uses the client-credentials grant with the JWT as a client assertion, so no client
        /// secret is sent, and the tenant ID selects the token endpoint. Unlike the two registry
        /// steps, a failure status surfaces as HttpRequestException without the response body. A
        /// missing access_token property throws KeyNotFoundException from GetProperty, and
        /// malformed JSON throws an unwrapped JsonException.
        /// </summary>
        private string ExchangeJwtForAccessToken(string jwt, string clientId, string tenantId)
        {
            var aadTokenEndpoint = $"https://login.microsoftonline.com/{tenantId}/oauth2/v2.0/token";

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("client_assertion", jwt),
                new KeyValuePair<string, string>("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("scope", AzureDefaultScope)
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, aadTokenEndpoint) { Content = content };
            // ResponseContentRead buffers the whole body before Send returns, so the later
            // blocking read in ReadAsString does not wait on the network.
            using var resp = httpClient.Send(req, HttpCompletionOption.ResponseContentRead);
            resp.EnsureSuccessStatusCode();

            using var doc = JsonDocument.Parse(ReadAsString(resp.Content));
            var accessToken = doc.RootElement.GetProperty("access_token")
                .GetString() ?? throw new InvalidOperationException("Failed to get access_token from token response");

            return accessToken;
        }

        private string GetAcrRefreshToken(string registryUrl, string aadToken, string tenantId)
        {
            var acrTokenUrl = $"{registryUrl}/oauth2/exchange";
            using var req = new HttpRequestMessage(HttpMethod.Post, acrTokenUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    {"grant_type", "access_token"},
                    { "service", new Uri(registryUrl).Host },
                    { "access_token", aadToken },
                    { "tenant", tenantId }
                })
            };

            // Only JsonException is converted here; the InvalidOperationException and
            // FormatException thrown inside the try pass through unchanged, as do network errors
            // from Send.
            try
            {
                using var resp = httpClient.Send(req, HttpCompletionOption.ResponseContentRead);
                if (!resp.IsSuccessStatusCode)
                {
                    var errorContent = ReadAsString(resp.Content);
                    throw new InvalidOperationException($"Failed to get ACR refresh token from {acrTokenUrl}. Status: {resp.StatusCode}. Body: {errorContent}");
                }

                var responseContentString = ReadAsString(resp.Content);
                using var doc = JsonDocument.Parse(responseContentString);
                // A missing property, a non-string value such as null or a number, and an empty
                // string are all rejected the same way, with the raw response in the message.
                if (!doc.RootElement.TryGetProperty("refresh_token", out var refreshTokenElement) || 
                    refreshTokenElement.ValueKind != JsonValueKind.String || 
                    string.IsNullOrEmpty(refreshTokenElement.GetString()))
                {
                    throw new FormatException($"ACR refresh token response from {acrTokenUrl} did not contain a valid 'refresh_token' string. Response: {responseContentString}");
                }
                return refreshTokenElement.GetString()!;
            }
            catch (JsonException jsonEx)
            {
                throw new FormatException($"Failed to parse ACR refresh token response from {acrTokenUrl}. Error: {jsonEx.Message}", jsonEx);
            }
        }

        /// <summary>
        /// Same request shape and error handling as GetAcrRefreshToken, but against /oauth2/token
        /// with the refresh_token grant and AcrScope; the token returned here becomes the docker
        /// password.
        /// </summary>
        private string GetAcrAccessToken(string registryUrl, string refreshToken)
        {
            var accessTokenEndpoint = $"{registryUrl}/oauth2/token";
            using var req = new HttpRequestMessage(HttpMethod.Post, accessTokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    {"grant_type", "refresh_token"},
                    { "service", new Uri(registryUrl).Host },
                    { "scope", AcrScope },
                    { "refresh_token", refreshToken }
                })
            };

            try
            {
                using var resp = httpClient.Send(req, HttpCompletionOption.ResponseContentRead);
                if (!resp.IsSuccessStatusCode)
                {
                    var errorContent = ReadAsString(resp.Content);
                    throw new InvalidOperationException($"Failed to get ACR access token from {accessTokenEndpoint}. Status: {resp.StatusCode}. Body: {errorContent}");
                }

                var responseContentString = ReadAsString(resp.Content);
                using var doc = JsonDocument.Parse(responseContentString);
                if (!doc.RootElement.TryGetProperty("access_token", out var accessTokenElement) || 
                    accessTokenElement.ValueKind != JsonValueKind.String || 
                    string.IsNullOrEmpty(accessTokenElement.GetString()))
                {
                    throw new FormatException($"ACR access token response from {accessTokenEndpoint} did not contain a valid 'access_token' string. Response: {responseContentString}");
                }
                return accessTokenElement.GetString()!;
            }
            catch (JsonException jsonEx)
            {
                throw new FormatException($"Failed to parse ACR access token response from {accessTokenEndpoint}. Error: {jsonEx.Message}", jsonEx);
            }
        }

        /// <summary>
        /// Blocks on the async read; every caller has already buffered the content through
        /// ResponseContentRead.
        /// </summary>
        private static string ReadAsString(HttpContent content)
        {
            return content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
