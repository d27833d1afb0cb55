using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Infrastructure.Logging;
using Serilog;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    /// <summary>
    /// Every nine minutes, when the toggle is on, forces a blocking full collection that also
    /// compacts the large object heap.
    /// </summary>
    public class LargeObjectHeapCompactionBackgroundService : IPeriodicBackgroundService
    {
        /// <summary>
        /// Divisor used to turn working-set bytes into whole megabytes.
        /// </summary>
        private const int Megabytes = 1024 * 1024;
        private readonly LargeObjectHeapCompactionFeatureToggle featureToggle;
        private readonly ILogger logger = Serilog.Log.ForContext<LargeObjectHeapCompactionBackgroundService>();

        public TimeSpan NextPollInterval { get; } = TimeSpan.FromMinutes(9);

        public LargeObjectHeapCompactionBackgroundService(LargeObjectHeapCompactionFeatureToggle featureToggle)
        {
            this.featureToggle = featureToggle;
        }

        public async Task DoWork(CancellationToken cancellationToken)
        {
            if (!featureToggle.IsEnabled)
            {
                logger.Verbose("Periodic garbage collection is toggled off. Not collecting.");
                return;
            }

            // Returns control to the caller before the blocking collections start, so the caller
            // is not held by the synchronous work that follows.
            await Task.Yield();

            // A warning is logged if the collections together take longer than one second.
            using (var operation = logger.BeginTimedOperation(nameof(LargeObjectHeapCompactionBackgroundService))
                       .WithWarningDuration(TimeSpan.FromSeconds(1)))
            {
                var before = Environment.WorkingSet;

                // After a GC operation, LOH memory is not always released back to the OS
                // instead, allocated memory depends how fragmented the heap is when allocations are
                // happening. Forcing GC and this setting requests a scan and defrag of the heap
                // which will be completed with the next GC run.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // Forced, blocking and compacting collection of all generations; finalizers are
                // then run so objects they release can go in the next pass.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();

                // By default, blocking GCs don't compact the LOH, so we need to request that after the collection this setting tells us we want an LOH compacting after the next GC
                // which we requested by making the above call.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

                // This triggers a compaction GC. Not sure why we need to run this twice on o.NET runtime -
                // does it not compact the first time?
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);

                var after = Environment.WorkingSet;

                // Integer division truncates, so 157,286,400 bytes is 150 MB, and the delta is
                // negative when memory was released.
                var beforeMegaBytes = before / Megabytes;
                var afterMegaBytes = after / Megabytes;
                var delta = afterMegaBytes - beforeMegaBytes;

                logger.Verbose(
                    "Compacting GC (including LOH) completed. {BeforeMegabytes} MB allocated before; {AfterMegabytes} MB allocated after; {DeltaMegabytes} MB delta.",
                    beforeMegaBytes, afterMegaBytes, delta);

                operation.Complete();
            }
        }
    }
}
