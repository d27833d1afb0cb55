/*
 * Counts requests for bundled static content through one long counter that callers bump one at a
 * time; nothing is polled, so UpdateMetrics just returns a completed task.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class BundledStaticContentMetricProducer : IMetricProducer
    {
        readonly Counter<long> staticContentRequestCounter;

        public BundledStaticContentMetricProducer(Meter meter)
        {
            staticContentRequestCounter = meter.CreateCounter<long>("octopus_static_content_request_count");
        }

        /// <summary>
        /// Adds 1 with no tags.
        /// </summary>
        public void IncrementStaticContentRequestCount()
        {
            staticContentRequestCounter.Add(1);
        }

        public Task UpdateMetrics(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
