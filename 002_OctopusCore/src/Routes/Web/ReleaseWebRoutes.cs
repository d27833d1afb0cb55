/*
 * Yields the UI template for one release; WebUrlResolver fills {id} with the release id's Value.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ReleaseWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ReleaseWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("releases/{id}");
    }
}
