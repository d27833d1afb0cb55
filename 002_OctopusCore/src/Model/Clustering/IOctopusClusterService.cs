/*
 * Declares the cluster-node service. It heartbeats the current node, marks this node or
 * unresponsive others offline, and reads nodes and their status. It also works out task limits,
 * fails tasks left on this node or on offline or missing nodes, clears stale worker leases, and
 * checks whether the whole cluster is draining tasks. The node name, heartbeat sleep time and
 * modelling-node check are synchronous; the other members are asynchronous.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Clustering;

public interface IOctopusClusterService
{
    TimeSpan GetHeartbeatSleepTime();
    Task TryHeartbeat(CancellationToken cancellationToken);
    Task SetCurrentNodeOffline(CancellationToken cancellationToken);
    Task SetOtherUnresponsiveNodesOffline(CancellationToken cancellationToken);
    Task<CalvaDorNode> GetCurrentNode(CancellationToken cancellationToken);

    /// <summary>
    /// Overload that reads through the caller's IReadQueryExecutor, so the lookup runs on the
    /// transaction the caller already holds.
    /// </summary>
    Task<CalvaDorNode> GetCurrentNode(IReadQueryExecutor transaction,
        CancellationToken cancellationToken);
    Task<CalvaDorNodeStatus> GetCurrentNodesStatus(CancellationToken cancellationToken);
    Task<CalvaDorNodeStatus> GetCurrentNodesStatus(IReadQueryExecutor transaction,
        CancellationToken cancellationToken);
    Task<List<CalvaDorNode>> GetAllActiveNodes(CancellationToken cancellationToken);
    Task<List<CalvaDorNode>> GetAllActiveExecutionCapableNodes(CancellationToken cancellationToken);
    string GetCurrentNodeName();
    /// <summary>
    /// Both task limits take the licence limits as an input rather than fetching them.
    /// </summary>
    Task<int> GetCurrentNodeMaxTaskLimit(ILicenseLimits licenseLimits, CancellationToken cancellationToken);
    Task<int> GetClusterMaxTaskLimit(ILicenseLimits licenseLimits, CancellationToken cancellationToken);
    Task FailRunningTasksForThisNode(CancellationToken cancellationToken);
    Task FailRunningTasksForOfflineOrMissingNodes(CancellationToken cancellationToken);
    Task RemoveStaleWorkerLeases(CancellationToken cancellationToken);
    Task<bool> IsEntireClusterDrainingTasks(CancellationToken cancellationToken);
    /// <summary>
    /// Returns if the server is running as the modelling license node, even if the license verification is set to false.
    /// </summary>
    bool IsRunningAsModellingNode(CancellationToken cancellationToken);
}
