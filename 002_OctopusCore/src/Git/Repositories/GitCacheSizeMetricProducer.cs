/*
 * Publishes the Git cache directory size as an observable gauge in kilobytes, read from
 * IGitCacheSizeRecorder's cached value each time the gauge is observed.
 */
using System;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace Octopus.Core.Git.Repositories;

public class GitCacheSizeMetricProducer : IMetricProducer
{
    private readonly IGitCacheSizeRecorder gitCacheSizeRecorder;

    public GitCacheSizeMetricProducer(Meter meter, IGitCacheSizeRecorder gitCacheSizeRecorder)
    {
        this.gitCacheSizeRecorder = gitCacheSizeRecorder;

        // Integer division truncates, so 5,000,000 bytes is reported as 4882 kB.
        meter.CreateObservableGauge("octopus_git_directorysizekb",
            () => (long)(this.gitCacheSizeRecorder.GetCachedGitCacheSizeInBytes() / 1024),
            "kB",
            "The size in kb of the Git cache sub-directory in the home directory.");
    }

    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
