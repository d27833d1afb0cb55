/*
 * Builds the node summaries from three reads: every node heartbeat status, every node document,
 * and every task that is executing or cancelling. Each node is then joined in memory to its status
 * and its tasks, and gets links to its own routes. Leadership is fixed, so every node is reported
 * as a follower.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes;

internal partial class GetCalvaDorNodesSummaryRequestHandler
{
    /// <summary>
    /// One summary for every node: its settings, its last heartbeat and how many executing or
    /// cancelling tasks it holds, counted in every space.
    /// </summary>
    async Task<CalvaDorNodeSummaryResource[]> GetAllClusterServerNodeSummaries(CancellationToken cancellationToken)
    {
        // All three reads are loaded in full before the join, so each node's lookups scan
        // in-memory lists. With N nodes, the work grows as N times the number of statuses plus the
        // number of tasks.
        var nodeStatuses = await nodeStatusesDocumentStore.Query().ToListAsync(cancellationToken);
        var allNodes = await calvaDorNodeDocumentStore.Query().ToListAsync(cancellationToken);
        var runningTasks = await serverTasksDocumentStore
            .AsUserWithAllPermissions("A node's load counts its tasks in every space")
            .Query()
            .Where(t => t.State == ServerTaskState.Executing || t.State == ServerTaskState.Cancelling)
            .ToListAsync(cancellationToken);

        // The clock is read once, so every node's liveness is judged against the same instant.
        var now = clock.GetUtcTime();
        var calvaDorNodeRoutes = Route.Api.ForSystem().CalvaDorNodes;

        return allNodes.Select(node =>
        {
            // A node with no status record gets null here, which leaves LastSeen null and makes
            // IsOffline true.
            var status = nodeStatuses.FirstOrDefault(x => x.CalvaDorNodeId == node.Id);
            return new CalvaDorNodeSummaryResource
            {
                Id = node.Id,
                Name = node.Name,
                IsInMaintenanceMode = node.IsInMaintenanceMode,
                MaxConcurrentTasks = node.MaxConcurrentTasks,
                LastSeen = status?.LastSeen,
                // The node status records no leadership, so every node is reported as a follower.
                Rank = LeadershipRank.Follower,
                IsLeader = false,
                IsOffline = status?.IsAlive(now) != true,
                RunningTaskCount = runningTasks.Count(t => t.ServerNodeId == node.Id),
                Links = new LinkCollection()
                    .Add("Node", UrlTemplate.Resolve(calvaDorNodeRoutes.Get, new { node.Id }))
                    .Add("Details", UrlTemplate.Resolve(calvaDorNodeRoutes.Details, new { node.Id }))
            };
        }).ToArray();
    }
}
