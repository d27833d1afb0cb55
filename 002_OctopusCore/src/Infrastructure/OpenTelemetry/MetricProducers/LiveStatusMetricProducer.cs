/*
 * Defines three histograms, exposed as public readonly fields, that callers record into once per
 * live status update: one for the combined resource count and one each for Kubernetes and Argo CD
 * resources. The combined histogram is filled separately, so a caller recording 12 Kubernetes and
 * 3 Argo CD resources must also record 15 there. None of them has a unit, and UpdateMetrics does
 * nothing.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class LiveStatusMetricProducer : IMetricProducer
    {
        public readonly Histogram<int> LiveStatusUpdateResourceCount;
        public readonly Histogram<int> LiveStatusUpdateKubernetesResourceCount;
        public readonly Histogram<int> LiveStatusUpdateArgoCDResourceCount;

        public LiveStatusMetricProducer(Meter meter)
        {
            // define a histogram to capture the distribution of how many resources were included in each live status update
            LiveStatusUpdateResourceCount = meter.CreateHistogram<int>(
                "octopus_live_status_update_resource_count",
                null,
                "Total number resources included in each live status update(Both Kubernetes and ArgoCD)");

            LiveStatusUpdateKubernetesResourceCount = meter.CreateHistogram<int>(
                "octopus_live_status_update_kubernetes_resource_count",
                null,
                "Total number of Kubernetes live status resources included in each live status update");

            LiveStatusUpdateArgoCDResourceCount = meter.CreateHistogram<int>(
                "octopus_live_status_update_argocd_resource_count",
                null,
                "Total number of Argo CD resources included in each live status update");
        }

        /// <summary>
        /// No polled state; values arrive only from callers.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
