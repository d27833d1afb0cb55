/*
 * Caches temporary registry credentials under a string key. The caller supplies a fetch delegate,
 * a lifetime and a bypass flag. CreateOidcCacheKey builds the key for an OIDC feed.
 */
using System;
using Octopus.Core.Model.Docker;

namespace Octopus.Core.Packages.Docker.AzureContainerRegistry;

public interface IAzureContainerRegistryCredentialCache
{
    TemporaryCredentials GetOrCreateCachedCredentials(string cacheKey, bool bypassCache, Func<TemporaryCredentials> fetchCredentialsFunc, TimeSpan cacheDuration);
    string CreateOidcCacheKey(AzureContainerRegistryFeed feed);
}
