/*
 * Builds the package push route for the built-in NuGet feed.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct BuiltInFeedRoutes
    {
        readonly RouteBuilder routeBuilder;

        public BuiltInFeedRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Push => NugetRoute("nuget/packages");

        string NugetRoute(string template)
        {
            // Roots the route at "~" with the space id, passing null when SpaceId is absent,
            // rather than going through RouteForApi.
            return RouteBuilder.Route("~", this.routeBuilder.SpaceId?.Value, template);
        }
    }
}
