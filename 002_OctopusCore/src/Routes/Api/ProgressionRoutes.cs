/*
 * Supplies progression API templates for a single item, for a runbook, and for runbook task runs,
 * each built on access from the stored RouteBuilder.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ProgressionRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ProgressionRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Get => routeBuilder.RouteForApi("progression/{id}");
        public string GetForRunbook => routeBuilder.RouteForApi("progression/runbooks/{id}");
        /// <summary>
        /// Every filter here is an optional query parameter, so callers may supply any subset of
        /// them or none.
        /// </summary>
        public string GetTaskRunsForRunbookTemplate => routeBuilder.RouteForApi("progression/runbooks/taskRuns{?skip,take,ids,projectIds,runbookIds,environmentIds,tenantIds,tenantTags,runbookTags,taskIds}");
    }
}
