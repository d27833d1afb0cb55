/*
 * Yields the UI template for a runbook run under runs/; WebUrlResolver supplies the run id as a
 * string.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct RunbookRunWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public RunbookRunWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("runs/{id}");
    }
}
