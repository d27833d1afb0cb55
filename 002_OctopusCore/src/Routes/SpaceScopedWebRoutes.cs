/*
 * Exposes web UI route groups for one space: each property wraps the stored builder in a new route
 * struct, whose RouteForWeb joins ~/app#, the builder's space id and the page template. All groups
 * taken from one instance therefore share the same space.
 */
using Octopus.Core.Routes.Web;

namespace Octopus.Core.Routes
{
    public class SpaceScopedWebRoutes
    {
        /// <summary>
        /// A set of routes which can ONLY reside in a space
        /// </summary>
        public SpaceScopedWebRoutes(RouteBuilder routeBuilder)
        {
            // The builder passed in fixes the space for every route below; if its SpaceId were
            // null, that segment would be dropped, e.g. Projects.Show would give
            // ~/app#/projects/{id}.
            this.routeBuilder = routeBuilder;
        }

        private readonly RouteBuilder routeBuilder;

        /// <summary>
        /// A new struct per access copies the builder value, so no state is shared or changed
        /// between groups.
        /// </summary>
        public DeploymentWebRoutes Deployments => new(routeBuilder);
        public ChannelWebRoutes Channels => new(routeBuilder);
        public FeedWebRoutes Feeds => new(routeBuilder);
        public MachineWebRoutes Machines => new(routeBuilder);
        public ProjectWebRoutes Projects => new(routeBuilder);
        public ProjectScheduledTriggerWebRoutes ProjectScheduledTriggers => new(routeBuilder);
        public ProjectTriggerWebRoutes ProjectTriggers => new(routeBuilder);
        public ReleaseWebRoutes Releases => new(routeBuilder);
        public RunbookRunWebRoutes RunbookRuns => new(routeBuilder);
        public RunbookWebRoutes Runbooks => new(routeBuilder);
        public RunbookSnapshotWebRoutes RunbookSnapshots => new(routeBuilder);
        public SubscriptionWebRoutes Subscriptions => new(routeBuilder);
        public TenantWebRoutes Tenants => new(routeBuilder);
        public WorkerWebRoutes Workers => new(routeBuilder);
        public ArgoCDInstanceWebRoutes ArgoCDInstances => new(routeBuilder);
    }
}
