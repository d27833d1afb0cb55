/*
 * Exposes two integer counters for successful and failed runbook runs, which callers add to
 * directly; UpdateMetrics does nothing.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class RunbookRunMetricProducer : IMetricProducer
    {
        public RunbookRunMetricProducer(Meter meter)
        {
            SuccessfulRunbookRuns = meter.CreateCounter<int>("octopus_successful_runbookruns", "count", "The number of successful runbook runs performed by this server instance.");

            FailedRunbookRuns = meter.CreateCounter<int>("octopus_failed_runbookruns", "count", "The number of failed runbook runs performed by this server instance.");
        }

        public Counter<int> FailedRunbookRuns { get; }
        public Counter<int> SuccessfulRunbookRuns { get; }
        /// <summary>
        /// Completes immediately, because both counters change only through callers' Add calls.
        /// </summary>
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
