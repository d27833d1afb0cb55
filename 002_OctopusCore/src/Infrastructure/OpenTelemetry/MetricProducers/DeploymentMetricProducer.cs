/*
 * Exposes two plain counters for successful and failed deployments that calling code increments
 * directly; neither carries a tag and UpdateMetrics is a no-op, so the reported totals are just
 * the sum of what callers have added since this producer was constructed.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class DeploymentMetricProducer : IMetricProducer
    {
        public DeploymentMetricProducer(Meter meter)
        {
            SuccessfulDeployments = meter.CreateCounter<int>("octopus_successful_deployments",
                "count",
                "The number of successful deployments performed by this server instance.");

            FailedDeployments = meter.CreateCounter<int>("octopus_failed_deployments",
                "count",
                "The number of failed deployments performed by this server instance.");
        }

        public Counter<int> FailedDeployments { get; }

        public Counter<int> SuccessfulDeployments { get; }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
