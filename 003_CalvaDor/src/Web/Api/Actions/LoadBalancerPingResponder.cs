/*
 * Reports the current cluster node's identity, rank, last-seen time, task limit, maintenance mode
 * and version as JSON, for health checks by a load balancer. The body is the same in every case.
 * The status is OK when the node is alive and not in maintenance mode, and otherwise 418.
 */
using Nancy;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Network;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.Data;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions
{
    public class LoadBalancerPingResponder : CustomActionResponder<LoadBalancerPingResponder>
    {
        private readonly IOctopusClusterService octopusClusterService;
        private readonly IClock clock;
        private readonly CalvaDorNodeRoutes calvaDorNodeRoutes;
        /// <summary>
        /// Only two outcomes are registered: 200 for a serving node and 418 for a node that should
        /// be taken out of rotation.
        /// </summary>
        private static readonly StatusCodeRegistration okRegistration = RegisterResponse(HttpStatusCode.OK);
        private static readonly StatusCodeRegistration imATeapotRegistration = RegisterResponse((HttpStatusCode)418);

        public LoadBalancerPingResponder(
            IOctopusClusterService octopusClusterService,
            IClock clock,
            CalvaDorNodeRoutes calvaDorNodeRoutes)
        {
            this.octopusClusterService = octopusClusterService;
            this.clock = clock;
            this.calvaDorNodeRoutes = calvaDorNodeRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var node = octopusClusterService.GetCurrentNode();
            var status = octopusClusterService.GetCurrentNodesStatus();
            // A missing status record counts as not alive, because the null-conditional result
            // falls back to false.
            var isAlive = status?.IsAlive(clock.GetUtcTime()) ?? false;
            //No status or !alive should show offline
            var showOffline = node.IsInMaintenanceMode || !isAlive;

            var result = new LoadBalancerPingResource
            {
                Id = node.Id,
                Name = node.Name,
                Rank = (status?.Rank ?? LeadershipRank.First).ToString(),
                LastSeen = status?.LastSeen,
                IsOffline = !isAlive,
                MaxConcurrentTasks = node.MaxConcurrentTasks,
                IsInMaintenanceMode = node.IsInMaintenanceMode,
                Version = OctopusApplication.Version.ToString(),
                Links = LinkCollection.Self(calvaDorNodeRoutes.Ping).
                    Add("Node", UrlTemplate.Resolve(calvaDorNodeRoutes.Get, new { id = node.Id }))
            };

            var response = Response.AsOctopusJson(result, HttpStatusCode.OK);

            if (showOffline)
            {
                // The 418 code reuses the same JSON body, so callers can still read the node
                // details when it is flagged offline.
                return imATeapotRegistration.Response(response);
            }
            return okRegistration.Response(response);
        }
    }
}
