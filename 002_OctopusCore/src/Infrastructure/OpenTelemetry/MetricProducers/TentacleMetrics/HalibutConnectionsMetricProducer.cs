/*
 * Keeps a live count of accepted connections in an up-down counter. Each accept adds one and each
 * close subtracts one, so the reported value is accepts minus closes.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics
{
    public class HalibutConnectionsMetricProducer : IMetricProducer
    {
        private readonly UpDownCounter<int> currentConnectionsCounter;
        public HalibutConnectionsMetricProducer(Meter meter)
        {
            currentConnectionsCounter = meter.CreateUpDownCounter<int>(
                "octopus_tentacle_halibut_connections_current",
                description: "A count of the number of connections from polling tentacles.");
        }

        public void ConnectionAccepted()
        {
            currentConnectionsCounter.Add(1);
        }

        /// <summary>
        /// Must be called once per accepted connection; extra calls push the count below the true
        /// number.
        /// </summary>
        public void ConnectionClosed()
        {
            currentConnectionsCounter.Add(-1);
        }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
