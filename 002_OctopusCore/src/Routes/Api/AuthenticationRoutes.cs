/*
 * Builds authentication endpoint paths from the given builder; SystemScopedApiRoutes creates this
 * with new(), so there the builder is a default one with no space segment.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct AuthenticationRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public AuthenticationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Index => routeBuilder.RouteForApi("authentication");
        public string Metadata => routeBuilder.RouteForApi("authentication/{id}/metadata");
        public string LoginInitiated => routeBuilder.RouteForApi("authentication/checklogininitiated");
    }
}
