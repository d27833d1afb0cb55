/*
 * Gives the UI edit page template for a scheduled project trigger; both {projectId} and the
 * trigger {id} must be supplied.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ProjectScheduledTriggerWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ProjectScheduledTriggerWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("projects/{projectId}/triggers/scheduled/edit/{id}");
    }
}
