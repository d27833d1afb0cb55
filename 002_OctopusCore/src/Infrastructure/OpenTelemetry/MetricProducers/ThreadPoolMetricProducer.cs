/*
 * Registers gauges that read thread pool state on each collection. They cover thread counts,
 * configured minimum and maximum threads, available threads, completed and pending work items, and
 * the exhaustion monitor's event count, peak duration and peak thread count. The last two read and
 * reset the monitor's maxima, so every collection starts a new window for them. UpdateMetrics does
 * nothing.
 */
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;

using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.ThreadPoolExhaustion;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers
{
    /// <summary>
    /// Publish metrics about dotnet's threadpool.
    /// </summary>
    internal class ThreadPoolMetricProducer: IMetricProducer
    {
        public ThreadPoolMetricProducer(Meter meter, ThreadPoolExhaustionMonitor threadPoolExhaustionMonitor)
        {
            meter.CreateObservableGauge("dotnet_threadpool_num", () => ThreadPool.ThreadCount, "threads", "The number of active threads in the thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_min_worker", () => MinimumWorkerThreads, "threads", "The minimum number of worker threads permitted in the .NET thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_min_completionport", () => MinimumCompletionPortThreads, "threads", "The minimum number of I/O completion port threads permitted in the .NET thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_max_worker", () => MaximumWorkerThreads, "threads", "The maximum number of worker threads permitted in the .NET thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_max_completionport", () => MaximumCompletionPortThreads, "threads", "The maximum number of I/O completion port threads permitted in the .NET thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_available_workers", () => AvailableWorkerThreads, "threads", "The number of additional worker threads available to the .NET thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_available_completionport", () => AvailableCompletionPortThreads, "threads", "The number of additional I/O completion port threads available to the .NET thread pool.");
            // The completed count is a running total from the runtime, so it only grows even
            // though it is published as a gauge.
            meter.CreateObservableGauge("dotnet_threadpool_throughput_total", () => ThreadPool.CompletedWorkItemCount, null, "The total number of work items that have finished execution in the thread pool.");
            meter.CreateObservableGauge("dotnet_threadpool_pending_work_items", () => ThreadPool.PendingWorkItemCount, null, "Measures the queue length of the thread pool. Values greater than 0 indicate a backlog of work for the threadpool to process.");
            // Reads the monitor's running total, which is never reset, unlike the two gauges
            // below.
            meter.CreateObservableGauge("dotnet_threadpool_exhaustion_events", () => threadPoolExhaustionMonitor.DetectedThreadPoolExhaustionEvents, null, "The number of times thread pool exhaustion has occurred");
            // Each read returns the longest exhaustion since the previous read and then clears it.
            // The cast truncates, so 31,999.7 ms is reported as 31999.
            meter.CreateObservableGauge("dotnet_threadpool_exhaustion_duration", () => (long)threadPoolExhaustionMonitor.GetAndResetMaximumDetectedThreadPoolExhaustionDuration().TotalMilliseconds, "ms", "The maximum duration of thread pool exhaustion since last observed.");
            // Returns the greater of the monitor's sampled peak and the current count, then
            // restarts the peak at the current count.
            meter.CreateObservableGauge("dotnet_threadpool_max_num", () => threadPoolExhaustionMonitor.GetAndResetMaxThreadPoolCount(), "threads", "The maximum number of active threads in the thread pool since we last observed.");
        }

        /// <summary>
        /// GetMinThreads and GetMaxThreads fill the worker and completion port values together;
        /// each property keeps one and discards the other.
        /// </summary>
        private int MinimumWorkerThreads
        {
            get
            {
                ThreadPool.GetMinThreads(out var worker, out _);
                return worker;
            }
        }

        private int MinimumCompletionPortThreads
        {
            get
            {
                ThreadPool.GetMinThreads(out _, out var port);
                return port;
            }
        }

        private int MaximumWorkerThreads
        {
            get
            {
                ThreadPool.GetMaxThreads(out var worker, out _);
                return worker;
            }
        }

        private int MaximumCompletionPortThreads
        {
            get
            {
                ThreadPool.GetMaxThreads(out _, out var port);
                return port;
            }
        }

        private int AvailableWorkerThreads
        {
            get
            {
                ThreadPool.GetMaxThreads(out var worker, out var _);
                ThreadPool.GetAvailableThreads(out var availableThreads, out var _);
                var additionalThreads = ThreadPool.ThreadCount;
                // Available workers equal the maximum minus busy workers, so this yields pool
                // threads minus busy workers. With a maximum of 32767, 32760 available and 10
                // threads, it returns 3.
                return availableThreads - worker + additionalThreads;
            }
        }

        private int AvailableCompletionPortThreads
        {
            get
            {
                // Reads the completion port half of GetAvailableThreads directly, without the
                // adjustment applied to the worker figure above.
                ThreadPool.GetAvailableThreads(out _, out var port);
                return port;
            }
        }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            // No need to update here
            await Task.CompletedTask;
        }
    }
}
