// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using Microsoft.Extensions.Caching.Memory;

namespace Octopus.Git.Repositories.GitHub.Caching;

/// <summary>
/// File contents read through the GitHub API, kept by blob hash (a blob never changes, so an entry
/// never goes stale). The cache is bounded by the bytes it holds; the least used entries go first.
/// </summary>
public class GitHubContentCache : IDisposable
{
    const long SizeLimitBytes = 256L * 1024 * 1024;
    readonly MemoryCache cache = new(new MemoryCacheOptions { SizeLimit = SizeLimitBytes, TrackStatistics = true });

    public MemoryCacheStatistics Statistics => cache.GetCurrentStatistics() ?? new MemoryCacheStatistics();

    public async Task<byte[]> GetOrAdd(string blobSha, Func<Task<byte[]>> load)
    {
        if (cache.TryGetValue(blobSha, out byte[]? cached) && cached is not null)
            return cached;

        var content = await load();
        cache.Set(blobSha, content, new MemoryCacheEntryOptions { Size = Math.Max(1, content.LongLength) });
        return content;
    }

    public void Dispose() => cache.Dispose();
}
