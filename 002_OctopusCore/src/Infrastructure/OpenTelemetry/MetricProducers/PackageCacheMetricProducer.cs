/*
 * Exposes three integer counters that split package cache lookups into exact version match,
 * different version match and no match. Callers add to them directly, and UpdateMetrics does no
 * work.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class PackageCacheMetricProducer : IMetricProducer
    {
        public PackageCacheMetricProducer(Meter meter)
        {
            // All three are push counters, so their values come only from callers' Add calls;
            // nothing here reads the cache itself.
            SuccessfulPackageCacheRequests = meter.CreateCounter<int>("octopus_successful_package_cache_requests", "count", "The number of package cache requests performed by this server instance where a matching package of the same version was found.");
            PartiallySuccessfulPackageCacheRequests = meter.CreateCounter<int>("octopus_partially_successful_package_cache_requests", "count", "The number of package cache requests performed by this server instance where a matching package of a different version was found.");
            FailedPackageCacheRequests = meter.CreateCounter<int>("octopus_failed_package_cache_requests", "count", "The number of package cache requests performed by this server instance where a matching package was not found.");
        }

        public Counter<int> SuccessfulPackageCacheRequests { get; }
        public Counter<int> PartiallySuccessfulPackageCacheRequests { get; }
        public Counter<int> FailedPackageCacheRequests { get; }

        /// <summary>
        /// Completes at once and exists only to satisfy IMetricProducer.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
