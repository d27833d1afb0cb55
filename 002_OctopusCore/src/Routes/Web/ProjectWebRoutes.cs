/*
 * Yields the UI template for one project's page; WebUrlResolver fills {id} with a ProjectId.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ProjectWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ProjectWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("projects/{id}");
    }
}
