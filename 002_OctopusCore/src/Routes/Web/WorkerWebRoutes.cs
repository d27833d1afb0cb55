/*
 * Builds the UI settings page template for one worker under infrastructure, after ~/app# and any
 * space id.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct WorkerWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public WorkerWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("infrastructure/workers/{id}/settings");
    }
}
