/*
 * Tracks how many server tasks are running and reports, through a gauge, the highest count seen
 * since the previous observation. Increment and Decrement update the count under one lock, and
 * each observation reads and then resets the peak.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    public class RunningServerTaskMetricsProducer : IMetricProducer

    {
        private int currentCount;
        private int currentMax;
        private readonly object lockObject;

        public RunningServerTaskMetricsProducer(Meter meter) : this()
        {
            meter.CreateObservableGauge("octopus_maximum_number_of_running_server_tasks", GetAndResetMaxCount, null, "The maximum number of server tasks that have been running in the current polling window.");
        }
        /// <summary>
        /// Only sets up state, so instances built this way register no gauge; the Meter constructor
        /// chains here first.
        /// </summary>
        public RunningServerTaskMetricsProducer()
        {
            currentCount = 0;
            currentMax = 0;
            lockObject = new object();
        }
        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }

        public void Increment(int count = 1)
        {
            lock (lockObject)
            {
                currentCount += count;
                currentMax = Math.Max(currentMax, currentCount);
            }
        }

        public void Decrement(int count = 1)
        {
            lock (lockObject)
            {
                currentCount -= count;
            }
        }

        internal int GetAndResetMaxCount()
        {
            lock (lockObject)
            {
                var max = currentMax;
                // The peak restarts at the current count, not at zero. With counts 0, 5, 2 the
                // next read returns 5, and with no further change the read after that returns 2.
                currentMax = currentCount;
                return max;
            }
        }
    }
}
