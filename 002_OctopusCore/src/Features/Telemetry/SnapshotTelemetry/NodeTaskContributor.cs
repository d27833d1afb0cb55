/*
 * Emits one snapshot instance per server node held in the document store. Each instance records
 * the node's id, name, maintenance-mode flag and maximum concurrent task count, and is tagged with
 * the node name. An environment flag can switch it off, and the timed operation warns past ten
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class NodeTaskContributor : ISnapshotTelemetryContributor
    {
        IReadOnlyDocumentStore<CalvaDorNode, string> docStore;
        readonly IClock clock;
        readonly ILogger logger;

        public NodeTaskContributor(IReadOnlyDocumentStore<CalvaDorNode, string> docStore, IClock clock, ILogger logger)
        {
            this.docStore = docStore;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task<SnapshotTelemetryInstance[]> Contribute(CancellationToken cancellationToken)
        {
            // Enabled unless the variable turns it off.
            if (!EnvironmentVariables.TryGetOrDefault("OCTOPUS__Telemetry__EnableNodeTaskCapTelemetry", true))
            {
                logger.Verbose("Node task cap contributor is disabled");
                return Array.Empty<SnapshotTelemetryInstance>();
            }

            using var op = logger.BeginTimedOperation("Collecting this node's task cap info").WithWarningDuration(TimeSpan.FromSeconds(10));

            // Reads every node, not only the current one, sorted by name so the instances come out
            // in a stable order. With no nodes the result is an empty array, and a query failure
            // is not caught here.
            var nodes = await docStore.Query().OrderBy(n => n.Name).ToListAsync(cancellationToken);
            var telemetry = new List<SnapshotTelemetryInstance>();

            nodes.ForEach(serverNode =>
            {
                var dataToSend = new List<KeyValuePair<string, string>>
                {
                    new("serverNodeId", serverNode.Id),
                    new("serverNodeName", serverNode.Name),
                    new("serverNodeIsInMaintenanceMode", serverNode.IsInMaintenanceMode.ToString()),
                    new("clusterServerNodeMaxTaskLimit", serverNode.MaxConcurrentTasks.ToString())
                };
                // Each node takes its own clock reading, so timestamps within one call may differ
                // slightly.
                var instance = new SnapshotTelemetryInstance("ServerInstance.TaskLimits", dataToSend, clock.GetUtcTime().ToUnixTimeMilliseconds());
                instance.WithAttribute("ServerNodeName", serverNode.Name);
                telemetry.Add(instance);
            });

            op.Complete();
            return telemetry.ToArray();
        }
    }
}
