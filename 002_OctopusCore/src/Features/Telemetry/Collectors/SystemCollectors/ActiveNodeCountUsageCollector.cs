/*
 * Reports how many cluster nodes are currently active as one system telemetry entry. Collect
 * awaits the cluster service's list of active nodes and pairs its Count with the key. The key
 * keeps its mixed case here, and the feature usage service lowercases top-level keys when it
 * merges results.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Clustering;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;

public class ActiveNodeCountUsageCollector : ISystemTelemetryCollector
{
    private readonly IOctopusClusterService octopusClusterService;

    public ActiveNodeCountUsageCollector(IOctopusClusterService octopusClusterService)
    {
        this.octopusClusterService = octopusClusterService;
    }

    public string TelemetryKey => "activeNodeCount";

    public async Task<KeyValuePair<string, dynamic?>> Collect(CancellationToken cancellationToken)
    {
        var allActiveNodes = await octopusClusterService.GetAllActiveNodes(cancellationToken);
            
        return new KeyValuePair<string, dynamic?>(TelemetryKey, allActiveNodes.Count);
    }
}
