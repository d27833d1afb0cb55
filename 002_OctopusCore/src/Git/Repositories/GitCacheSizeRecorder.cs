/*
 * Reports the disk space used by the configured Git cache directory and caches it in IMemoryCache
 * under a single key for five minutes. Cached reads recompute the size only after the entry
 * expires. A direct read always recomputes and refreshes the entry, and InvalidateCache drops it.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;

namespace Octopus.Core.Git.Repositories;

public class GitCacheSizeRecorder : IGitCacheSizeRecorder 
{
    private IGitCacheConfiguration gitCacheConfiguration;
    private IMemoryCache cache;
    private const string CacheKey = "GitCacheSizeInBytes";
    private readonly TimeSpan CacheExpiration;

    public GitCacheSizeRecorder(IGitCacheConfiguration gitCacheConfiguration, IMemoryCache cache)
    {
        this.gitCacheConfiguration = gitCacheConfiguration;
        this.cache = cache;
        CacheExpiration = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// On a cache miss, measures the directory and stores the result with an absolute five-minute
    /// lifetime.
    /// </summary>
    public ulong GetCachedGitCacheSizeInBytes()
    {
        return cache.GetOrCreate(CacheKey, entry =>
        {
            var result = GetCurrentGitCacheSizeInBytesInternal();
            entry.AbsoluteExpirationRelativeToNow = CacheExpiration;

            return result;
        });
    }

    public ulong GetCurrentGitCacheSizeInBytes()
    {
        var result = GetCurrentGitCacheSizeInBytesInternal();
        // Overwrites the cached entry so that later cached reads return this fresh value.
        cache.Set(CacheKey, result, CacheExpiration);

        return result;
    }

    public void InvalidateCache()
    {
        cache.Remove(CacheKey);
    }

    public ulong GetCurrentGitCacheSizeInBytesInternal()
    {
        var cacheDir = new System.IO.DirectoryInfo(gitCacheConfiguration.GitCacheDirectory);

        return cacheDir.GetSpaceUsed();
    }
}
