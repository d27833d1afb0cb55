/*
 * Samples memory and CPU figures for the running server process and the .NET garbage collector. It
 * returns them as one ServerInstance.SystemResource instance tagged with this node's configured
 * name. Values are collected as long pairs with no exception handling, so any failure while
 * sampling propagates to the caller. An environment flag can switch the contributor off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Properties;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SystemResourceContributor : ISnapshotTelemetryContributor
    {
        readonly IServerNodeName serverNodeNameConfig;
        readonly IClock clock;
        readonly ILogger logger;

        public SystemResourceContributor(IServerNodeName serverNodeNameConfig, IClock clock, ILogger logger)
        {
            this.serverNodeNameConfig = serverNodeNameConfig;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableSystemResourceTelemetry", true))
            {
                logger.Verbose("System resource contributor is disabled");
                return Array.Empty<SnapshotTelemetryInstance>();
            }

            using var op = logger.BeginTimedOperation("Collecting Memory and CPU for snapshot telemetry").WithWarningDuration(TimeSpan.FromSeconds(10));
            var telemetry = new List<SnapshotTelemetryInstance>();

            var infra = new List<KeyValuePair<string, long>>();

            // Process objects cache their figures, so the Refresh below is what makes the memory
            // sizes read afterwards current.
            var process = Process.GetCurrentProcess();

            /*
             * Primarily the reason we do this is because
             * 1. we write one instance per second against the users subscription
             * 2. we always refresh process info when we're displaying the server health dashboard
             */
            process.Refresh();

            infra.Add(new KeyValuePair<string, long>("privateMemorySizeBytes", process.PrivateMemorySize64));
            infra.Add(new KeyValuePair<string, long>("virtualMemorySizeBytes", process.VirtualMemorySize64));
            infra.Add(new KeyValuePair<string, long>("workingSetMemorySizeBytes", process.WorkingSet64));

            // The int processor count is widened to long so it fits the list's value type.
            infra.Add(new KeyValuePair<string, long>("processorCount", Environment.ProcessorCount));

            // Passing false reads the current estimate without forcing a collection, which keeps
            // the sample cheap.
            infra.Add(new KeyValuePair<string, long>("gcTotalMemory", GC.GetTotalMemory(forceFullCollection: false)));
            // precise: false returns a faster but less exact total of the bytes allocated over the
            // process lifetime.
            infra.Add(new KeyValuePair<string, long>("gcTotalAllocatedBytes", GC.GetTotalAllocatedBytes(precise: false)));
            // Each GetGCMemoryInfo call reads data from the most recent collection, so these five
            // values match one another only if no collection runs between the calls.
            infra.Add(new KeyValuePair<string, long>("gcHeapSizeBytes", GC.GetGCMemoryInfo().HeapSizeBytes));
            infra.Add(new KeyValuePair<string, long>("gcFragmentedBytes", GC.GetGCMemoryInfo().FragmentedBytes));
            infra.Add(new KeyValuePair<string, long>("gcTotalAvailableMemoryBytes", GC.GetGCMemoryInfo().TotalAvailableMemoryBytes));
            infra.Add(new KeyValuePair<string, long>("gcMemoryLoadBytes", GC.GetGCMemoryInfo().MemoryLoadBytes));
            infra.Add(new KeyValuePair<string, long>("gcTotalCommittedBytes", GC.GetGCMemoryInfo().TotalCommittedBytes));

            var telemetryInstance = new SnapshotTelemetryInstance("ServerInstance.SystemResource", infra, clock.GetUtcTime().ToUnixTimeMilliseconds());
            // This node's configured name, not a value read from the process, tells apart the
            // instances sent by different nodes.
            telemetryInstance.WithAttribute("ServerNodeName", serverNodeNameConfig.ServerNodeName);
            telemetry.Add(telemetryInstance);

            op.Complete();
            return telemetry.ToArray();
        }
    }
}
