namespace Octopus.Core.Git.Repositories;

/// <summary>
/// The cached size is cheap but may be stale; the current size reads the disk. InvalidateCache
/// drops the cached figure so it is refreshed.
/// </summary>
public interface IGitCacheSizeRecorder
{
    /// <summary>
    /// Reads recent cache size from memory cache.
    /// </summary>
    /// <returns>Size of Git cache.</returns>
    ulong GetCachedGitCacheSizeInBytes();
    
    /// <summary>
    /// Reads current cache size from disk.
    /// </summary>
    /// <returns>Size of Git cache.</returns>
    ulong GetCurrentGitCacheSizeInBytes();
    
    /// <summary>
    /// Invalidates the cache size.
    /// </summary>
    void InvalidateCache();
}
