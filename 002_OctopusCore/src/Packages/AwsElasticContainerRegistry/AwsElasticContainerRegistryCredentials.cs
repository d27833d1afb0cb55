/*
 * Produces temporary Docker registry credentials for an AWS Elastic Container Registry feed. It
 * gets them either from access keys or machine credentials, or by exchanging an OIDC token from
 * the injected generator for an assumed role through AWS STS. Both paths build their own cache key
 * from the feed and then share GetOrCreateCachedCredentials. That method returns a cached
 * TemporaryCredentials unless told to bypass; otherwise it asks ECR for an authorization token,
 * decodes it into a username and password, and stores the result in the shared IMemoryCache.
 * Key-based entries expire two hours before the token does; OIDC entries expire after five
 * minutes.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using Amazon;
using Amazon.ECR;
using Amazon.ECR.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Authentication;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Data.Model;

namespace Octopus.Core.Packages.AwsElasticContainerRegistry
{
    public class AwsElasticContainerRegistryCredentials
    {
        readonly IMemoryCache memoryCache;
        readonly IOidcTokenGenerator oidcTokenGenerator;
        readonly IFeedOidcContextProvider feedOidcContextProvider;
        /// <summary>
        /// Subtracted from the token's expiry to set the absolute expiration of key-based cache
        /// entries, so a cached token is dropped well before AWS stops accepting it.
        /// </summary>
        private static readonly TimeSpan ExpiryBuffer = TimeSpan.FromHours(2);
        /// <summary>
        /// Fixed lifetime of OIDC cache entries, shorter than the one-hour assumed-role session
        /// requested in GetAuthorizationDataUsingOidc.
        /// </summary>
        private static readonly TimeSpan OidcCacheDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Subject keys used when a feed names none; their order here also decides which subjects
        /// lead in the OIDC cache key.
        /// </summary>
        private static readonly string[] DefaultSubjects = ["space", "feed"];
        private const string DefaultSessionName = "OctopusAwsAuthentication";

        public AwsElasticContainerRegistryCredentials(IOidcTokenGenerator oidcTokenGenerator, IFeedOidcContextProvider feedOidcContextProvider, IMemoryCache memoryCache)
        {
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.feedOidcContextProvider = feedOidcContextProvider;
            this.memoryCache = memoryCache;
        }

        /// <summary>
        /// Passing bypassCache as true forces a fresh ECR call, and the result overwrites the
        /// cached entry under the same key.
        /// </summary>
        public virtual TemporaryCredentials RetrieveTemporaryCredentials(AwsElasticContainerRegistryFeed feed, bool bypassCache = false)
        {
            if (!feed.IsUsingOidcAuthentication)
                return RetrieveKeyCredentials(feed, bypassCache);

            return RetrieveOidcCredentials(feed, bypassCache);
        }

        TemporaryCredentials RetrieveOidcCredentials(AwsElasticContainerRegistryFeed feed, bool bypassCache)
        {
            var cacheKey = CreateOidcCacheKey(feed);
            // These explicit options override the expiry-derived default in
            // GetOrCreateCachedCredentials, so OIDC entries expire after five minutes whatever the
            // token's own lifetime.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = OidcCacheDuration
            };

            return GetOrCreateCachedCredentials(cacheKey, bypassCache, () => GetAuthorizationDataUsingOidc(feed), cacheOptions);
        }

        TemporaryCredentials RetrieveKeyCredentials(AwsElasticContainerRegistryFeed feed, bool bypassCache)
        {
            var cacheKey = CreateKeyAuthCacheKey(feed);
            // A null access key becomes empty both here and in the cache key; with machine
            // credentials GetAuthorizationData ignores the keys entirely.
            return GetOrCreateCachedCredentials(cacheKey, bypassCache, () => GetAuthorizationData(feed.UseMachineCredentials, feed.AccessKey ?? string.Empty, feed.SecretKey, feed.Region));
        }

        TemporaryCredentials GetOrCreateCachedCredentials(string cacheKey, bool bypassCache, Func<AuthorizationData> fetchAuthToken, MemoryCacheEntryOptions? cacheOptions = null)
        {
            // A hit that holds null is treated as a miss and fetched again.
            if (!bypassCache && memoryCache.TryGetValue(cacheKey, out TemporaryCredentials? cachedCredentials) && cachedCredentials != null)
            {
                return cachedCredentials;
            }

            // Exceptions from the fetch propagate to the caller and nothing is cached for this
            // key.
            var authToken = fetchAuthToken();

            var (username, password) = DecodeCredentials(authToken);
            var credentials = new TemporaryCredentials
            {
                Username = username,
                Password = password,
                RegistryUri = authToken.ProxyEndpoint,
                Expiry = authToken.ExpiresAt
            };

            // Only key-based calls reach this default: for a token expiring 12 hours from now, the
            // entry expires after 10 hours.
            cacheOptions ??= new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = credentials.Expiry - ExpiryBuffer
            };

            // Set replaces any existing entry, which is how a bypassed call refreshes the cache.
            memoryCache.Set(cacheKey, credentials, cacheOptions);
            return credentials;
        }

        string CreateOidcCacheKey(AwsElasticContainerRegistryFeed feed)
        {
            var rawSubjects = feed.OidcDetails?.SubjectKeys?.ToArray() ?? [];
            // An absent or empty subject list falls back to DefaultSubjects, so both produce the
            // same key.
            var subjectKeys = rawSubjects.Length == 0 ? DefaultSubjects : rawSubjects;
            var orderedSubjectKeys = subjectKeys
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k =>
                {
                    var idx = Array.IndexOf(DefaultSubjects, k);
                    return idx < 0 ? DefaultSubjects.Length : idx;
                });

            var subjects = string.Join(":", orderedSubjectKeys);

            string feedId = feed.Id;
            string name = feed.Name;
            string region = feed.Region;
            string roleArn = feed.OidcDetails?.RoleArn ?? string.Empty;
            // Region and role ARN are part of the key, so changing either on the feed no longer
            // matches older entries.
            return $"{feedId}:{name}:{subjects}:{region}:{roleArn}";
        }

        string CreateKeyAuthCacheKey(AwsElasticContainerRegistryFeed feed)
        {
            string feedId = feed.Id;
            string name = feed.Name;
            string region = feed.Region;
            string accessKey = feed.AccessKey ?? string.Empty;
            // Entries are distinguished only by feed id, name, access key and region; the secret
            // key is not part of the key.
            return $"{feedId}:{name}:{accessKey}:{region}";
        }

        (string username, SensitiveString password) DecodeCredentials(AuthorizationData authToken)
        {
            try
            {
                // The token is Base64 text that must split on ':' into exactly two parts, the
                // username and the password.
                var convertedToken = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(authToken.AuthorizationToken));
                var tokenParts = convertedToken.Split(':');
                if (tokenParts.Length != 2)
                    throw new AuthenticationException("Token returned by AWS is in an unexpected format");
                return (tokenParts[0], tokenParts[1].ToSensitiveString());
            }
            catch (Exception)
            {
                // Any failure, including invalid Base64 or the format check above, surfaces as
                // this same AuthenticationException without the original error.
                throw new AuthenticationException("Token returned by AWS is in an unexpected format");
            }
        }

        /// <summary>
        /// Builds the ECR client from the SDK's ambient credentials when useMachineCredentials is
        /// set, otherwise from the given access and secret key, and blocks synchronously on the
        /// async call.
        /// </summary>
        static AuthorizationData GetAuthorizationData(bool useMachineCredentials, string accessKey, SensitiveString? secretKey, string region)
        {
            var regionEndpoint = RegionEndpoint.GetBySystemName(region);
            var ecrClient = useMachineCredentials
                ? new AmazonECRClient(regionEndpoint)
                : new AmazonECRClient(new BasicAWSCredentials(accessKey, secretKey?.Value), regionEndpoint);

            try
            {
                var response = ecrClient.GetAuthorizationTokenAsync(new GetAuthorizationTokenRequest()).GetAwaiter().GetResult();
                // Only the first authorization entry is used; an empty list becomes an exception
                // that the catch below wraps.
                var authToken = response.AuthorizationData.FirstOrDefault() ?? throw new Exception("No AuthToken found");
                return authToken;
            }
            catch (Exception exception)
            {
                // Every failure, whether network, credentials or empty response, is rethrown as
                // AuthenticationException carrying only the inner message.
                throw new AuthenticationException("Unable to retrieve AWS Authorization token:\r\n\t" + exception.Message);
            }
        }

        AuthorizationData GetAuthorizationDataUsingOidc(AwsElasticContainerRegistryFeed feed)
        {
            if (feed.OidcDetails == null)
                throw new Exception("Oidc Auth Details are missing");

            var regionEndpoint = RegionEndpoint.GetBySystemName(feed.Region);

            var feedOidcContext = feedOidcContextProvider.CreateContext(feed);
            // A new OIDC token is generated on every cache miss, from a context the provider
            // derives from the feed.
            var oidcToken = oidcTokenGenerator.GenerateOidcToken(feedOidcContext).Value;

            // STS is called with anonymous credentials because AssumeRoleWithWebIdentity is
            // authorized by the web identity token in the request itself.
            var anonymousClient = new AmazonSecurityTokenServiceClient(new AnonymousAWSCredentials(), regionEndpoint);
            var assumeRoleRequest = new AssumeRoleWithWebIdentityRequest
            {
                RoleArn = feed.OidcDetails.RoleArn,
                RoleSessionName = DefaultSessionName,
                WebIdentityToken = oidcToken.Token,
                DurationSeconds = 3600
            };

            // Failures from STS propagate as they are, unlike the ECR call below, which wraps them
            // in AuthenticationException.
            var assumedRoleResult = anonymousClient.AssumeRoleWithWebIdentityAsync(assumeRoleRequest).GetAwaiter().GetResult();

            // The temporary key, secret and session token from STS authorize the ECR call in the
            // feed's region.
            var sessionCredentials = new SessionAWSCredentials(
                assumedRoleResult.Credentials.AccessKeyId,
                assumedRoleResult.Credentials.SecretAccessKey,
                assumedRoleResult.Credentials.SessionToken);

            var ecrClient = new AmazonECRClient(sessionCredentials, regionEndpoint);
            try
            {
                var response = ecrClient.GetAuthorizationTokenAsync(new GetAuthorizationTokenRequest()).GetAwaiter().GetResult();
                var authToken = response.AuthorizationData.FirstOrDefault() ?? throw new Exception("No AuthToken found");
                return authToken;
            }
            catch (Exception exception)
            {
                throw new AuthenticationException("Unable to retrieve AWS Authorization token:\r\n\t" + exception.Message);
            }
        }

        /// <summary>
        /// Value stored in the cache and returned to callers; Expiry is the ECR token's ExpiresAt
        /// and RegistryUri its proxy endpoint.
        /// </summary>
        public class TemporaryCredentials
        {
            public string Username { get; set; } = null!;
            public SensitiveString Password { get; set; } = null!;
            public string? RegistryUri { get; set; }
            public DateTime Expiry { get; set; }
        }
    }
}
