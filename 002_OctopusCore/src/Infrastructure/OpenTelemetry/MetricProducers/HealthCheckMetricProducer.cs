/*
 * Exposes two untagged counters for successful and failed machine health checks, which calling
 * code increments through the public properties; UpdateMetrics does nothing, so the totals are
 * exactly what callers have added since this producer was constructed.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class HealthCheckMetricProducer : IMetricProducer
    {
        public HealthCheckMetricProducer(Meter meter)
        {
            SuccessfulHealthChecks = meter.CreateCounter<int>("octopus_successful_machinehealthchecks",
                "count",
                "The number of successful machine health checks performed by this server instance.");

            FailedHealthChecks = meter.CreateCounter<int>("octopus_failed_machinehealthchecks",
                "count",
                "The number of failed machine health checks performed by this server instance.");
        }

        public Counter<int> FailedHealthChecks { get; }

        public Counter<int> SuccessfulHealthChecks { get; }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
