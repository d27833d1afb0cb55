/*
 * Produces Google credentials for a GCS storage feed from one of three sources: an OIDC token
 * exchanged with Google's Security Token Service, a service account JSON key, or the application
 * default credentials. OIDC and key credentials go through a shared in-memory cache whose entries
 * expire five minutes after creation. Their keys are built from the feed id and project, plus the
 * subject keys and audience for OIDC. For OIDC, the feed context provider supplies a context, the
 * token generator signs a JWT, the audience is normalized, and the JWT is exchanged synchronously
 * for an access token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Authentication;
using Octopus.Core.Features;
using Octopus.Core.Model.GcsStorage;

namespace Octopus.Core.Packages.GcsStorage;

public class GcsStorageCredentials(
    IOidcTokenGenerator oidcTokenGenerator,
    IFeedOidcContextProvider feedOidcContextProvider,
    IMemoryCache memoryCache)
{
    private static readonly TimeSpan OidcCacheDuration = TimeSpan.FromMinutes(5);
    private static readonly string[] DefaultSubjects = ["space", "feed"];
    private readonly IMemoryCache memoryCache = memoryCache;
    private readonly IFeedOidcContextProvider feedOidcContextProvider = feedOidcContextProvider;
    private readonly IOidcTokenGenerator oidcTokenGenerator = oidcTokenGenerator;
    /// <summary>
    /// OIDC takes priority; a service account key is used only when its flag is set and the key
    /// object is non-null. Default credentials are returned uncached.
    /// </summary>
    public virtual GoogleCredential RetrieveCredentials(GcsStorageFeed feed, bool bypassCache = false)
    {
            if (feed.IsUsingOidcAuthentication)
            {
                return RetrieveOidcCredentials(feed, bypassCache);
            }

            if (feed.UseServiceAccountKey && feed.ServiceAccountJsonKey != null)
            {
                return RetrieveServiceAccountCredentials(feed, bypassCache);
            }

            // Fall back to application default credentials if no authentication is specified
            return GoogleCredential.GetApplicationDefault();
    }

    private GoogleCredential RetrieveServiceAccountCredentials(GcsStorageFeed feed, bool bypassCache)
    {

        var cacheKey = CreateServiceAccountCacheKey(feed);
        return GetOrCreateCachedCredentials(cacheKey, bypassCache,
            () =>
            {
                // The caller checks only the key object, so an empty key value is caught here and
                // throws rather than falling back to default credentials.
                if (feed.ServiceAccountJsonKey == null || string.IsNullOrEmpty(feed.ServiceAccountJsonKey.Value))
                {
                    throw new Exception(
                            "Service account JSON key is required when using service account key authentication");
                }
                // The JSON text reaches the library as UTF-8 bytes, and the stream is disposed
                // once the credential is parsed.
                using var serviceAccountStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(feed.ServiceAccountJsonKey.Value));
                return GoogleCredential.FromStream(serviceAccountStream);
            });
    }
    
    private GoogleCredential RetrieveOidcCredentials(GcsStorageFeed feed, bool bypassCache)
    {
        var cacheKey = CreateOidcCacheKey(feed);
        return GetOrCreateCachedCredentials(cacheKey, bypassCache, () => CreateOidcCredentials(feed));
    }

    private GoogleCredential CreateOidcCredentials(GcsStorageFeed feed)
    {
        // A missing details object and a missing audience both throw before any token is
        // generated.
        if (feed.OidcDetails == null || feed.OidcDetails?.Audience == null)
        {
            throw new Exception("OIDC authentication details are missing");
        }
        
        var feedOidcCtx = feedOidcContextProvider.CreateContext(feed);
        var oidcGovernedFeedToken = oidcTokenGenerator.GenerateOidcToken(feedOidcCtx);
        var exchangedToken = oidcGovernedFeedToken.Value.Token;
        
        var audience = feed.OidcDetails.Audience;
        if (Uri.TryCreate(feed.OidcDetails.Audience, UriKind.Absolute, out var audienceUri))
        {
            audience = $"//{audienceUri.Host}{audienceUri.AbsolutePath}";
        }

        var accessToken = ExchangeJwtForGcsToken(exchangedToken, audience);
        return GoogleCredential.FromAccessToken(accessToken);
    }
    
    /// <summary>
    /// Token exchange requesting a read-only storage access token for the signed JWT; the HTTP call
    /// blocks the calling thread.
    /// </summary>
    private string ExchangeJwtForGcsToken(string jwt, string audience)
    {
        using var httpClient = new HttpClient();
        var requestContent = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            { "grant_type", "urn:ietf:params:oauth:grant-type:token-exchange" },
            { "audience", audience },
            { "scope", "https://www.googleapis.com/auth/devstorage.read_only" },
            { "requested_token_type", "urn:ietf:params:oauth:token-type:access_token" },
            { "subject_token", jwt },
            { "subject_token_type", "urn:ietf:params:oauth:token-type:jwt" }
        });
        
        var response = httpClient.PostAsync("https://sts.googleapis.com/v1/token", requestContent).GetAwaiter().GetResult();
        // The status code and response body go into the exception so STS error details reach the
        // caller.
        if (!response.IsSuccessStatusCode)
        {
            var error = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new Exception($"Failed to exchange OIDC token for GCS access token: {response.StatusCode}. {error}");
        }
        
        var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        var tokenResponse =
                System.Text.Json.JsonSerializer.Deserialize<TokenResponse>(responseContent);
        var accessToken = tokenResponse?.AccessToken;

        // A body that deserializes to null or lacks access_token counts as a failure.
        if (accessToken == null)
        {
            throw new Exception("Failed to extract access token from STS response");
        }

        return accessToken;
    }
    
    /// <summary>
    /// With bypassCache the factory runs and nothing is stored. Otherwise it runs only on a miss,
    /// and the entry expires five minutes after creation whether used or not. If the cache yields
    /// null, an uncached credential is built.
    /// </summary>
    private GoogleCredential GetOrCreateCachedCredentials(string cacheKey, bool bypassCache, Func<GoogleCredential> credentialFactory)
    {
        if (bypassCache)
        {
            return credentialFactory();
        }
        
        return memoryCache.GetOrCreate(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = OidcCacheDuration;
            return credentialFactory();
        }) ?? credentialFactory();
    }

    private string CreateServiceAccountCacheKey(GcsStorageFeed feed)
    {
        return $"{feed.Id}:{feed.Project ?? "default"}";
    }
    
    private string CreateOidcCacheKey(GcsStorageFeed feed)
    {
        var subjects = feed.OidcDetails?.SubjectKeys ?? DefaultSubjects;
        // Subjects and audience are part of the key, so changing either builds a new credential.
        // For example, feed Feeds-1 with no project, no subject keys and audience A gives
        // Feeds-1:default:space,feed:A.
        return $"{feed.Id}:{feed.Project ?? "default"}:{string.Join(",", subjects)}:{feed.OidcDetails?.Audience}";
    }

    /// <summary>
    /// Only AccessToken is read from the STS reply.
    /// </summary>
    private class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("issued_token_type")]
        public string? IssuedTokenType { get; set; }

        [JsonPropertyName("token_type")]
        public string? TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
