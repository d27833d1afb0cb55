/*
 * Counts operations per operation name in two separate cumulative groups, each tagged with an
 * Operation key. One group covers all operations and the other covers those made through legacy
 * services.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics
{
    public class TentacleOperationMetricProducer : IMetricProducer
    {
        private readonly GroupOfCounters totalOperationCount;
        private readonly GroupOfCounters totalLegacyOperationCount;

        public TentacleOperationMetricProducer(Meter meter)
        {
            // Totals in both groups only increase and are never reset, so each collection reports
            // the count since the process began.
            totalOperationCount =
                new GroupOfCounters(
                    meter,
                    "octopus_tentacle_operation_count",
                    "Operation",
                    description:
                    "Total number of tentacle operations made.");

            totalLegacyOperationCount =
                new GroupOfCounters(
                    meter,
                    "octopus_tentacle_legacy_operation_count",
                    "Operation",
                    description:
                    "Total number of tentacle operations made using legacy services.");
        }
        public void IncrementTotalOperationCount(string clientOperationName)
        {
            totalOperationCount.IncrementCounter(clientOperationName);
        }

        /// <summary>
        /// Touches only the legacy group; it does not also add to the total group.
        /// </summary>
        public void IncrementTotalLegacyOperationCount(string clientOperationName)
        {
            totalLegacyOperationCount.IncrementCounter(clientOperationName);
        }

        /// <summary>
        /// Has nothing to poll, because both groups are updated by the increment methods.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
