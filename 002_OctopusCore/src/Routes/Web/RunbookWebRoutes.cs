/*
 * Builds the UI overview page template for a runbook, which needs the owning {projectId} as well
 * as {id}.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct RunbookWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public RunbookWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("projects/{projectId}/operations/runbooks/{id}/overview");
    }
}
