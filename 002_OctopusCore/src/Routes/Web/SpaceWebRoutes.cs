/*
 * Builds space UI paths with a default builder and so no space segment, e.g. Show gives
 * ~/app#/spaces/{id}.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct SpaceWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public SpaceWebRoutes()
        {
        }

        public string Show => routeBuilder.RouteForWeb("spaces/{id}");
        public string Get => routeBuilder.RouteForWeb("{id}");
    }
}
