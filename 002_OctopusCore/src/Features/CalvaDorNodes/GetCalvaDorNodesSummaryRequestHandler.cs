/*
 * Builds a cluster summary of all server nodes after checking the caller may view it, and wraps
 * the node summaries with a self link to the summary route and an Index link to the node list. The
 * clock and the stores for server tasks, nodes, node statuses and installation history are
 * injected once and held for building those summaries. The view check comes first, so no store is
 * read for a caller who fails it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Installation;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.CalvaDorNodes;

internal partial class GetCalvaDorNodesSummaryRequestHandler : IHandleRequest<GetCalvaDorNodesSummaryRequest, GetCalvaDorNodesSummaryResponse>
{
    readonly IClock clock;
    /// <summary>
    /// Permission check typed to ClusterSummary, used for the view assertion in Handle.
    /// </summary>
    readonly IAccessChecker<ClusterSummary> accessChecker;
    readonly IReadOnlyDocumentStore<ServerTask, string> serverTasksDocumentStore;
    readonly IReadOnlyDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore;
    readonly IReadOnlyDocumentStore<CalvaDorNodeStatus, string> nodeStatusesDocumentStore;
    readonly IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryDocumentStore;

    public GetCalvaDorNodesSummaryRequestHandler(
        IClock clock,
        IReadOnlyDocumentStore<ServerTask, string> serverTasksDocumentStore,
        IReadOnlyDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore,
        IReadOnlyDocumentStore<CalvaDorNodeStatus, string> nodeStatusesDocumentStore,
        IAccessChecker<ClusterSummary> accessChecker,
        IReadOnlyDocumentStore<CalvaDorInstallationHistory, string> installationHistoryDocumentStore)
    {
        this.clock = clock;
        this.serverTasksDocumentStore = serverTasksDocumentStore;
        this.calvaDorNodeDocumentStore = calvaDorNodeDocumentStore;
        this.nodeStatusesDocumentStore = nodeStatusesDocumentStore;
        this.accessChecker = accessChecker;
        this.installationHistoryDocumentStore = installationHistoryDocumentStore;
    }

    public async Task<GetCalvaDorNodesSummaryResponse> Handle(GetCalvaDorNodesSummaryRequest request, CancellationToken cancellationToken)
    {
        // The check is made against a new, empty ClusterSummary, so it depends on the caller's
        // permissions rather than on any stored data.
        accessChecker.AssertCanView(new ClusterSummary());

        var nodeSummaryResources = await GetAllClusterServerNodeSummaries(cancellationToken);
        // Both links come from the same route group, so the summary and index URLs stay in step.
        var calvaDorNodeRoutes = Route.Api.ForSystem().CalvaDorNodes;
        var response = new GetCalvaDorNodesSummaryResponse(
            new CalvaDorClusterSummaryResource
            {
                Nodes = nodeSummaryResources,
                Links = LinkCollection.Self(calvaDorNodeRoutes.Summary)
                    .Add("Index", calvaDorNodeRoutes.Index)
            });
        return response;
    }
}
