/*
 * Gives scheduler log routes for a named scheduler from the stored RouteBuilder. Get takes
 * optional verbose and tail query options, and Raw addresses the raw log.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct SchedulerRoutes
    {
        readonly RouteBuilder routeBuilder;
        public SchedulerRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Get => routeBuilder.RouteForApi("scheduler/{name}/logs{?verbose,tail}");
        public string Raw => routeBuilder.RouteForApi("scheduler/{name}/logs/raw");
    }
}
