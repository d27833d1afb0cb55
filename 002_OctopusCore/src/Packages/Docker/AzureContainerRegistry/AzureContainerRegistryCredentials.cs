/*
 * Returns registry credentials for an Azure container registry feed. A feed without OIDC details
 * gets its stored username and password directly, with no caching. An OIDC feed goes through the
 * credential cache under the key from CreateOidcCacheKey. On a miss, the token service runs the
 * token exchange, and the result is kept for five minutes.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Docker;
using Octopus.Data.Model;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry
{
    public class AzureContainerRegistryCredentials
    {
        private readonly IAzureContainerRegistryCredentialCache credentialCache;
        private readonly IAzureContainerRegistryTokenService tokenService;
        private static readonly TimeSpan OidcCacheDuration = TimeSpan.FromMinutes(5);

        public AzureContainerRegistryCredentials(
            IAzureContainerRegistryCredentialCache credentialCache,
            IAzureContainerRegistryTokenService tokenService)
        {
            this.credentialCache = credentialCache;
            this.tokenService = tokenService;
        }

        /// <summary>
        /// Builds the default cache and token service from raw dependencies; both instances are
        /// created here and held only by this object.
        /// </summary>
        public AzureContainerRegistryCredentials(
            IMemoryCache memoryCache,
            HttpClient httpClient,
            IOidcTokenGenerator oidcTokenGenerator,
            IFeedOidcContextProvider feedOidcContextProvider)
            : this(new AzureContainerRegistryCredentialCache(memoryCache),
                   new AzureContainerRegistryTokenService(httpClient, oidcTokenGenerator, feedOidcContextProvider))
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null feed; bypassCache has no effect for feeds
        /// without OIDC details, because those never touch the cache.
        /// </summary>
        public virtual TemporaryCredentials RetrieveTemporaryCredentials(AzureContainerRegistryFeed feed, bool bypassCache = false)
        {
            if (feed == null)
            {
                throw new ArgumentNullException(nameof(feed));
            }
            
            if(feed.OidcDetails == null)
            {
                // Password ends up null when the feed has no password or its value is null; the
                // registry URI is the feed URI unchanged.
                return new TemporaryCredentials
                {
                    Username = feed.Username, Password = feed.Password?.Value?.ToSensitiveString(), RegistryUri = feed.FeedUri
                };
            }
            
            return RetrieveOidcCredentials(feed, bypassCache);
        }

        private TemporaryCredentials RetrieveOidcCredentials(AzureContainerRegistryFeed feed, bool bypassCache)
        {
            var cacheKey = credentialCache.CreateOidcCacheKey(feed);
            
            // The lambda defers the token exchange, so it runs only on a cache miss or when
            // bypassCache is true.
            return credentialCache.GetOrCreateCachedCredentials(
                cacheKey,
                bypassCache,
                () => tokenService.FetchCredentialsUsingOidc(feed),
                OidcCacheDuration);
        }
    }
}
