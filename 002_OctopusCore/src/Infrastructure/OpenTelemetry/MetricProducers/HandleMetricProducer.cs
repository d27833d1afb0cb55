/*
 * Samples the current process's operating system handle count each time UpdateMetrics runs, stores
 * it in a field and exposes it through an observable gauge, so the gauge reports the last sampled
 * value, or 0 before the first update.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;

class HandleMetricProducer : IMetricProducer
{
    readonly ILogger logger;
    int handleCount;

    public HandleMetricProducer(Meter meter, ILogger logger)
    {
        this.logger = logger;
        meter.CreateObservableGauge("handle_count", () => handleCount,
            null, "The number of operating system handles open.");
    }

    public async Task UpdateMetrics(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        using var process = Process.GetCurrentProcess();
        handleCount = process.HandleCount;
        logger.Verbose("HandleMetricProducer.UpdateMetrics HandleCount={HandleCount}", handleCount);
    }
}
