/*
 * Exposes statistics of the shared GitHub content cache as observable instruments: gauges for
 * estimated size and entry count, and counters for cumulative hits and misses. Each callback reads
 * the cache statistics whenever the meter is collected, so nothing has to be pushed.
 */
using System.Diagnostics.Metrics;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Git.Repositories.GitHub.Caching;

namespace Octopus.Core.Git.Repositories.GitHub;

public class GitHubContentCacheMetricProducer : IMetricProducer
{
    private readonly GitHubContentCache gitHubContentCache;

    public GitHubContentCacheMetricProducer(Meter meter, GitHubContentCache gitHubContentCache)
    {
        this.gitHubContentCache = gitHubContentCache;

        // A null estimated size is reported as 0 bytes.
        meter.CreateObservableGauge("octopus_git_githubcontentcache_sizebytes",
            () => gitHubContentCache.Statistics.CurrentEstimatedSize ?? 0,
            "B",
            "Size of the GitHub content cache");

        meter.CreateObservableGauge("octopus_git_githubcontentcache_entries",
            () => gitHubContentCache.Statistics.CurrentEntryCount,
            null,
            "Number of items in the GitHub content cache");

        meter.CreateObservableCounter("octopus_git_githubcontentcache_hits",
            () => gitHubContentCache.Statistics.TotalHits,
            null,
            "Number of cache hits for the GitHub content cache");

        meter.CreateObservableCounter("octopus_git_githubcontentcache_misses",
            () => gitHubContentCache.Statistics.TotalMisses,
            null,
            "Number of cache misses for the GitHub content cache");
    }

    /// <summary>
    /// Does nothing, because the observable callbacks above pull their values on demand.
    /// </summary>
    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
