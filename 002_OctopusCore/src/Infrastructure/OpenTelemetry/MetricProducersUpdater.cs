using Octopus.Core.Infrastructure.BackgroundServices;
using System.Threading;
using System.Threading.Tasks;
using System;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

namespace Octopus.Core.Infrastructure.OpenTelemetry;

public class MetricProducersUpdater : IPeriodicBackgroundService
{
    private readonly IMetricProducer[] metricProducers;
    public TimeSpan NextPollInterval { get; } = TimeSpan.FromSeconds(30);

    public MetricProducersUpdater(IMetricProducer[] metricProducers)
    {
        this.metricProducers = metricProducers;
    }

    /// <summary>
    /// Producers run one after another, so a slow or throwing producer delays or stops the
    /// producers after it in this pass.
    /// </summary>
    public async Task DoWork(CancellationToken cancellationToken)
    {
        // Each producer is responsible for checking if it should update its metrics based on its own parameters
        foreach (var metricProducer in metricProducers)
        {
            await metricProducer.UpdateMetrics(cancellationToken);
        }
    }
}
