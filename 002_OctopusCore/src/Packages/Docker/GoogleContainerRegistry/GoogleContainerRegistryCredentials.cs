/*
 * Produces short-lived login details for a Google container registry feed. They come either from
 * the feed's stored username and password, or from exchanging an OIDC JWT for an access token at
 * Google STS. RetrieveTemporaryCredentials picks the path by IsUsingOidcAuthentication. Both paths
 * build their own cache key and go through GetOrCreateCachedCredentials, which keeps results in
 * the shared IMemoryCache for five minutes. The OIDC result pairs the exchanged token with a fixed
 * username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Docker;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Packages.Docker.GoogleContainerRegistry
{
    public class GoogleContainerRegistryCredentials
    {
        private readonly IMemoryCache memoryCache;
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        private readonly IFeedOidcContextProvider feedOidcContextProvider;

        /// <summary>
        /// Absolute lifetime that GetOrCreateCachedCredentials applies to every entry it writes,
        /// key-based entries included.
        /// </summary>
        private static readonly TimeSpan OidcCacheDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Subject keys used when the feed lists none, and also the fixed leading order that
        /// CreateOidcCacheKey sorts keys into.
        /// </summary>
        private static readonly string[] DefaultSubjects = new[] { "space", "feed" };
        private const string OidcUsername = "oauth2accesstoken";

        /// <summary>
        /// A type distinct from the Azure TemporaryCredentials; its properties have no defaults, so
        /// they hold only what the chosen path assigns.
        /// </summary>
        public class TemporaryCredentials
        {
            public string Username { get; set; }
            public SensitiveString Password { get; set; }
            public string RegistryUri { get; set; }
        }

        public GoogleContainerRegistryCredentials(
            IOidcTokenGenerator oidcTokenGenerator,
            IFeedOidcContextProvider feedOidcContextProvider,
            IMemoryCache memoryCache)
        {
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.feedOidcContextProvider = feedOidcContextProvider;
            this.memoryCache = memoryCache;
        }

        /// <summary>
        /// Both branches consult the cache first; bypassCache true forces a fresh build, which then
        /// replaces the cached entry.
        /// </summary>
        public virtual TemporaryCredentials RetrieveTemporaryCredentials(GoogleContainerRegistryFeed feed, bool bypassCache = false)
        {
            if (!feed.IsUsingOidcAuthentication)
            {
                return RetrieveKeyCredentials(feed, bypassCache);
            }
            
            return RetrieveOidcCredentials(feed, bypassCache);
        }

        private TemporaryCredentials RetrieveOidcCredentials(GoogleContainerRegistryFeed feed, bool bypassCache)
        {
            var cacheKey = CreateOidcCacheKey(feed);
            return GetOrCreateCachedCredentials(
                cacheKey,
                bypassCache,
                () => CreateOidcTemporaryCredentials(feed));
        }

        /// <summary>
        /// Makes no network call: the values are copied straight from the feed and cached under the
        /// key from CreateKeyAuthCacheKey.
        /// </summary>
        private TemporaryCredentials RetrieveKeyCredentials(GoogleContainerRegistryFeed feed, bool bypassCache)
        {
            var cacheKey = CreateKeyAuthCacheKey(feed);
            return GetOrCreateCachedCredentials(
                cacheKey,
                bypassCache,
                () => new TemporaryCredentials
                {
                    Username = feed.Username,
                    Password = feed.Password,
                    RegistryUri = feed.FeedUri
                });
        }

        private TemporaryCredentials CreateOidcTemporaryCredentials(GoogleContainerRegistryFeed feed)
        {
            // The audience is required because it is sent in the token exchange; either missing
            // value throws before any JWT is generated.
            if (feed.OidcDetails == null || feed.OidcDetails?.Audience == null)
            {
                throw new Exception("Oidc Auth Details are missing");
            }
            // The feed's context drives JWT generation, and that JWT is then sent as the subject
            // token in the exchange.
            var context = feedOidcContextProvider.CreateContext(feed);
            var fetchOidcTokenResponse = oidcTokenGenerator.GenerateOidcToken(context);
            var jwt = fetchOidcTokenResponse.Value.Token;
            
            // GCR requires the audience without the "https://" prefix because of some reason
            var audiences = Uri.TryCreate(feed.OidcDetails.Audience, UriKind.Absolute, out var uri) 
                ? $"//{uri.Host}{uri.AbsolutePath}"
                : feed.OidcDetails.Audience;
                
            var gcrToken = ExchangeJwtForGcrToken(jwt, audiences);
            
            return new TemporaryCredentials()
            {
                Username = OidcUsername,
                Password = gcrToken.ToSensitiveString(),
                RegistryUri = feed.FeedUri
            };
        }

        /// <summary>
        /// Posts a token-exchange request to Google STS, with the JWT as subject token and a
        /// read-write storage scope, blocking on each async step. A non-success status throws with
        /// the response body, and a missing or empty access_token throws.
        /// </summary>
        private string ExchangeJwtForGcrToken(string jwt, string audience)
        {
            using var httpClient = new HttpClient();
            
            var parameters = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:token-exchange" },
                { "audience", audience },
                { "scope", "https://www.googleapis.com/auth/devstorage.read_write" },
                { "requested_token_type", "urn:ietf:params:oauth:token-type:access_token" },
                { "subject_token", jwt },
                { "subject_token_type", "urn:ietf:params:oauth:token-type:jwt" }
            });
            
            // With CancellationToken.None, the request ends only by completing or by the
            // HttpClient's own timeout.
            var response = httpClient.PostAsync("https://sts.googleapis.com/v1/token", parameters, CancellationToken.None)
                .GetAwaiter().GetResult();
                
            if (!response.IsSuccessStatusCode)
            {
                var error = response.Content.ReadAsStringAsync(CancellationToken.None).GetAwaiter().GetResult();
                throw new Exception($"Failed to exchange JWT for GCR token. Status: {response.StatusCode}, Error: {error}");
            }
            
            var result = response.Content.ReadAsStringAsync(CancellationToken.None)
                .GetAwaiter().GetResult();
            // Malformed JSON throws JsonException unwrapped, while a JSON null body deserialises
            // to null and is caught by the check below as a missing token.
            var tokenResponse = JsonSerializer.Deserialize<TokenResponse>(result);
            if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
            {
                throw new Exception("Access token was not present in the response"); 
            }

            return tokenResponse.AccessToken;
        }

        /// <summary>
        /// Maps the STS JSON field names onto properties; ExchangeJwtForGcrToken reads AccessToken.
        /// </summary>
        private class TokenResponse
        {
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; }
            
            [JsonPropertyName("token_type")]
            public string TokenType { get; set; }
            
            [JsonPropertyName("expires_in")]
            public int? ExpiresIn { get; set; }

            [JsonPropertyName("issued_token_type")]
            public string IssuedTokenType { get; set; }
        }

        /// <summary>
        /// A hit needs bypassCache false and a non-null stored value. Otherwise the factory runs,
        /// and its result is stored with a five-minute absolute expiry, overwriting any entry. If
        /// the factory throws, nothing is stored and any earlier entry remains.
        /// </summary>
        private TemporaryCredentials GetOrCreateCachedCredentials(
            string cacheKey,
            bool bypassCache,
            Func<TemporaryCredentials> createTemporaryCredentials)
        {
            if (!bypassCache && memoryCache.TryGetValue(cacheKey, out TemporaryCredentials? cachedCredentials) && cachedCredentials != null)
            {
                return cachedCredentials;
            }

            var temporaryCredentials = createTemporaryCredentials();

            var cacheOptions = new MemoryCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = OidcCacheDuration
            };
            memoryCache.Set(cacheKey, temporaryCredentials, cacheOptions);
            return temporaryCredentials;
        }

        /// <summary>
        /// Keys are de-duplicated case-insensitively, keeping the first spelling, then stably
        /// sorted with "space" first, "feed" second and others after them in input order. The
        /// DefaultSubjects lookup is case-sensitive. Example: ["tenant","Feed","space","SPACE"]
        /// becomes ["tenant","Feed","space"], ranked 2,2,0, giving "space:tenant:Feed". Null or
        /// empty keys give "space:feed".
        /// </summary>
        private string CreateOidcCacheKey(GoogleContainerRegistryFeed feed)
        {
            var subjectKeys = (feed.OidcDetails?.SubjectKeys?.ToArray()) ?? Array.Empty<string>();
            if (subjectKeys.Length == 0)
            {
                subjectKeys = DefaultSubjects;
            }

            var normalizedKeys = subjectKeys
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => Array.IndexOf(DefaultSubjects, k) >= 0 ? Array.IndexOf(DefaultSubjects, k) : DefaultSubjects.Length)
                .ToArray();
            var subjectKeyString = string.Join(":", normalizedKeys);
            
            var id = feed.Id;
            var name = feed.Name;
            var feedUri = feed.FeedUri;
            var audience = feed.OidcDetails?.Audience ?? string.Empty;
            
            // With default subjects the key reads id:name:uri:space:feed:audience, and an absent
            // audience leaves it ending in a colon.
            return $"{id}:{name}:{feedUri}:{subjectKeyString}:{audience}";
        }

        private string CreateKeyAuthCacheKey(GoogleContainerRegistryFeed feed)
        {
            var id = feed.Id;
            var name = feed.Name;
            var feedUri = feed.FeedUri;
            var username = feed.Username;
            
            // Has no subject or audience part, so it varies only with the feed's id, name, URI and
            // username.
            return $"{id}:{name}:{feedUri}:{username}";
        }
    }
}
