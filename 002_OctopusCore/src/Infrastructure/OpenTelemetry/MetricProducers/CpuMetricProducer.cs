/*
 * Publishes the logical processor count as an observable gauge whose callback reads
 * Environment.ProcessorCount at each collection; UpdateMetrics does nothing because the gauge
 * needs no stored state.
 */
using System;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

class CpuMetricProducer : IMetricProducer
{
    public CpuMetricProducer(Meter meter)
    {
        meter.CreateObservableGauge("process_cpu_count", () => Environment.ProcessorCount, null,
            "The number of logical processors that are available for use by the common language runtime (CLR)");
    }

    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
