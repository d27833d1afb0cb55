/*
 * Publishes the size of the Kubernetes manifest artifact directory as an observable gauge in
 * kilobytes. The meter pulls the value through the callback on each collection, so UpdateMetrics
 * has nothing to do.
 */
using System.Diagnostics.Metrics;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection;

public class KubernetesResourceManifestArtifactDirectorySizeMetricProducer : IMetricProducer
{
    const ulong bytesInKb = 1024;

    public KubernetesResourceManifestArtifactDirectorySizeMetricProducer(Meter meter, IKubernetesResourceManifestArtifactDirectorySizeRecorder recorder)
    {
        // Integer division truncates, so 1536 bytes reports as 1 kb and anything under 1024 bytes
        // reports as 0.
        meter.CreateObservableGauge("octopus_artifacts_kubernetesresourcemanifest_directorysizekb",
            () => (long)(recorder.GetDirectorySizeInBytes() / bytesInKb), "kb",
            "The size in kb of the KubernetesResourceManifest sub-directory in the Artifacts directory.");
    }

    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
