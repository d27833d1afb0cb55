/*
 * Builds the route to a space's home resource, whose entire relative template is the {spaceId}
 * variable.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct SpaceHomeRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SpaceHomeRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Get => routeBuilder.RouteForApi("{spaceId}");
    }
}
