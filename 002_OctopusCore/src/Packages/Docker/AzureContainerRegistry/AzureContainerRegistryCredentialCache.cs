/*
 * Keeps Azure container registry credentials in an IMemoryCache and builds cache keys for
 * OIDC-authenticated feeds. GetOrCreateCachedCredentials returns a stored value unless told to
 * bypass the cache. Otherwise it runs the supplied fetch and stores the result with an absolute
 * expiry. CreateOidcCacheKey derives the key from the feed's id and name, its normalised subject
 * keys, and the OIDC client and tenant IDs.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Model.Docker;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry
{
    public class AzureContainerRegistryCredentialCache : IAzureContainerRegistryCredentialCache
    {
        private readonly IMemoryCache memoryCache;
        private static readonly string[] DefaultSubjects = new[] { "space", "feed" };

        public AzureContainerRegistryCredentialCache(IMemoryCache memoryCache)
        {
            this.memoryCache = memoryCache;
        }

        /// <summary>
        /// Get or create cached credentials. 
        /// </summary>
        public TemporaryCredentials GetOrCreateCachedCredentials(
            string cacheKey,
            bool bypassCache, 
            Func<TemporaryCredentials> fetchCredentialsFunc,
            TimeSpan cacheDuration)
        {
            // A stored null counts as a miss, and bypassCache true skips the lookup but still
            // overwrites the entry with the fresh result; if fetchCredentialsFunc throws, the
            // exception propagates and the cache is left as it was.
            if (!bypassCache && memoryCache.TryGetValue(cacheKey, out TemporaryCredentials? cachedCredentials) && cachedCredentials != null)
            {
                return cachedCredentials;
            }
            
            var temporaryCredentials = fetchCredentialsFunc();

            var cacheOptions = new MemoryCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = cacheDuration
            };
            
            memoryCache.Set(cacheKey, temporaryCredentials, cacheOptions);
            return temporaryCredentials;
        }

        public string CreateOidcCacheKey(AzureContainerRegistryFeed feed)
        {
            var oidc = feed.OidcDetails;
            if (oidc == null)
            {
                throw new InvalidOperationException("OIDC authentication details are missing");
            }
            var subjectKeys = (oidc.SubjectKeys?.ToArray()) ?? Array.Empty<string>();
            if (subjectKeys.Length == 0)
            {
                subjectKeys = DefaultSubjects;
            }

            // Example: subject keys ["feed","Space","feed"] become distinct ["feed","Space"]. The
            // case-sensitive IndexOf ranks "feed" 1 and "Space" last, giving "feed:Space". Null or
            // empty keys give "space:feed".
            var normalizedKeys = subjectKeys
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => Array.IndexOf(DefaultSubjects, k) >= 0 ? Array.IndexOf(DefaultSubjects, k) : DefaultSubjects.Length)
                .ToArray();
            var subjectKeyString = string.Join(":", normalizedKeys);

            // Because the client and tenant IDs are part of the key, changing either one looks up
            // a different entry instead of returning credentials fetched for the old values.
            return $"ACR_OIDC:{feed.Id}:{feed.Name}:{subjectKeyString}:{oidc.ClientId}:{oidc.TenantId}";
        }
    }
}
