/*
 * Answers a load balancer ping with the current node's identity, liveness, task limit, maintenance
 * flag and application version, plus a separate availability flag. The node record and its status
 * come from the cluster service, and liveness is judged against the clock's current UTC time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Time;

namespace Octopus.Core.Features.CalvaDorNodes;

public class PingCalvaDorNodeRequestHandler : IHandleRequest<MessageContracts.PingCalvaDorNodeRequest, MessageContracts.PingCalvaDorNodeResponse>
{
    readonly IOctopusClusterService octopusClusterService;
    readonly IClock clock;

    public PingCalvaDorNodeRequestHandler(IOctopusClusterService octopusClusterService, IClock clock)
    {
        this.octopusClusterService = octopusClusterService;
        this.clock = clock;
    }

    public async Task<MessageContracts.PingCalvaDorNodeResponse> Handle(MessageContracts.PingCalvaDorNodeRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var thisNode = await octopusClusterService.GetCurrentNode(cancellationToken);

        // Without a current node there is nothing to report, so the ping fails instead of
        // returning an empty resource.
        if (thisNode == null)
        {
            throw new InvalidOperationException("octopusClusterService.GetCurrentNode() did not return a value");
        }

        var clusterStatus = await octopusClusterService.GetCurrentNodesStatus(cancellationToken);
        // A missing status counts as not alive.
        var isAlive = clusterStatus?.IsAlive(clock.GetUtcTime()) ?? false;
        // Available means alive and not in maintenance; for example a live node in maintenance
        // mode reports IsOffline false but isAvailable false.
        var isAvailable = isAlive && !thisNode.IsInMaintenanceMode;

        var calvaDorNodeRoutes = Route.Api.ForSystem().CalvaDorNodes;

        var response = new LoadBalancerPingResource
        {
            Id = thisNode.Id,
            Name = thisNode.Name,
            LastSeen = clusterStatus?.LastSeen,
            IsOffline = !isAlive,
            MaxConcurrentTasks = await octopusClusterService.GetCurrentNodeMaxTaskLimit(null, cancellationToken),
            IsInMaintenanceMode = thisNode.IsInMaintenanceMode,
            Version = OctopusApplication.VersionString,
            Links = LinkCollection.Self(calvaDorNodeRoutes.Ping)
                .Add("Node", UrlTemplate.Resolve(calvaDorNodeRoutes.Get, new { id = thisNode.Id }, false))
        };

        // Availability travels beside the resource rather than inside it, so the caller can act on
        // it without reading the resource.
        return new MessageContracts.PingCalvaDorNodeResponse(response, isAvailable);
    }
}
