/*
 * Feeds Halibut connection accept and close events into the connections metric producer, ignoring
 * unauthorized connections.
 */
using Halibut.Transport.Observability;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

/// <summary>
/// Uses Halibut's <see cref="IConnectionsObserver" /> to track a gauge of the number of connections currently active.
/// </summary>
public class TentacleConnectionsObserver : IConnectionsObserver
{
    private readonly HalibutConnectionsMetricProducer halibutConnectionsMetricProducer;

    public TentacleConnectionsObserver(HalibutConnectionsMetricProducer halibutConnectionsMetricProducer)
    {
        this.halibutConnectionsMetricProducer = halibutConnectionsMetricProducer;
    }

    public void ConnectionAccepted(bool authorized)
    {
        // Both methods filter on the same flag, so an unauthorized connection neither raises nor
        // lowers the count, and an authorized accept followed by its close leaves it unchanged.
        if (authorized)
            halibutConnectionsMetricProducer.ConnectionAccepted();
    }

    public void ConnectionClosed(bool authorized)
    {
        if (authorized)
            halibutConnectionsMetricProducer.ConnectionClosed();
    }
}
