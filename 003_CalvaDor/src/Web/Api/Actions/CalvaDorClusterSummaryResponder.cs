/*
 * Answers a cluster summary request by loading every node, every node status row and every task
 * that is executing or cancelling in one transaction, then joining them in memory into one entry
 * per node. ExecuteRegistered calls BuildSummaryResource and wraps the result in a JSON 200
 * response. Node rows drive the output: a node with no status row still appears with default
 * values, and status rows or tasks that match no node are ignored.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;
using CalvaDor.Web.Routes.Api;
using Octopus.Time;
using Octopus.Data.Model;

namespace CalvaDor.Web.Api.Actions
{
    public class CalvaDorClusterSummaryResponder : CustomActionResponder<CalvaDorClusterSummaryResponder>
    {
        private readonly IOctopusRelationalStore store;
        private readonly IClock clock;
        private readonly CalvaDorNodeRoutes calvaDorNodeRoutes;
        protected override Permission ActionLevelPermission => Permission.ConfigureServer;

        static readonly StatusCodeRegistration okRegistration = RegisterResponse(HttpStatusCode.OK);

        public CalvaDorClusterSummaryResponder(
            IOctopusRelationalStore store,
            IClock clock,
            CalvaDorNodeRoutes calvaDorNodeRoutes)
        {
            this.store = store;
            this.clock = clock;
            this.calvaDorNodeRoutes = calvaDorNodeRoutes;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var summaryResource = BuildSummaryResource();
            return okRegistration.Response(Response.AsOctopusJson(summaryResource, HttpStatusCode.OK));
        }

        CalvaDorClusterSummaryResource BuildSummaryResource()
        {
            using (var transaction = store.BeginTransaction(nameof(CalvaDorClusterSummaryResponder) + ".ExecuteRegistered"))
            {
                // The NOLOCK table hint lets this read go ahead without waiting on locks held by
                // transactions that are writing status rows.
                var nodeStatuses = transaction.TableQuery<CalvaDorNodeStatus>()
                    .Hint("WITH (NOLOCK)")
                    .ToList();

                var allNodes = transaction.TableQuery<CalvaDorNode>().ToList();

                // Tasks are queried across all space partitions with all permissions, so the
                // running counts cover every space whatever the caller can see. Only the Executing
                // and Cancelling states count as running.
                var tasks = transaction
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .AsUserWithAllPermissions()
                    .Query<ServerTask>()
                    .Where("State", ArraySqlOperand.In,
                        new[] {TaskState.Executing.ToString(), TaskState.Cancelling.ToString()})
                    .ToList();

                // All three lists are already in memory, so the per-node projection below runs no
                // further queries.
                return new CalvaDorClusterSummaryResource
                {
                    Nodes = allNodes.Select(node =>
                    {
                        // This is a linear scan for each node. If no status row exists the result
                        // is null, and if several rows share the node ID the first one wins.
                        var status = nodeStatuses.FirstOrDefault(x => x.CalvaDorNodeId == node.Id);
                        // With a null status, Rank falls back to Follower, IsLeader to false, and
                        // IsOffline to true, because null != true. RunningTaskCount counts
                        // in-flight tasks by ServerNodeId: for example, three executing tasks of
                        // which two belong to this node give 2.
                        return new CalvaDorNodeSummaryResource
                        {
                            Id = node.Id,
                            Name = node.Name,
                            IsInMaintenanceMode = node.IsInMaintenanceMode,
                            MaxConcurrentTasks = node.MaxConcurrentTasks,
                            LastSeen = status?.LastSeen,
                            Rank = status?.Rank ?? LeadershipRank.Follower,
                            IsLeader = status?.IsLeader() ?? false,
                            IsOffline = status?.IsAlive(clock.GetUtcTime()) != true,
                            RunningTaskCount = tasks.Count(x => x.ServerNodeId == node.Id),
                            Links = new LinkCollection()
                                .Add("Node",
                                    UrlTemplate.Resolve(calvaDorNodeRoutes.Get, new {node.Id}))
                                .Add("Details",
                                    UrlTemplate.Resolve(calvaDorNodeRoutes.Details, new {node.Id}))
                        };
                    }).ToArray(),
                    Links = LinkCollection.Self(calvaDorNodeRoutes.Summary)
                        .Add("Index", calvaDorNodeRoutes.Index)
                };
            }
        }
    }
}
