/*
 * Builds fixed, variable-free license routes for the current license, its status and its usage.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct LicenseRoutes
    {
        readonly RouteBuilder routeBuilder;

        public LicenseRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Current => routeBuilder.RouteForApi("licenses/licenses-current");

        public string CurrentStatus => routeBuilder.RouteForApi("licenses/licenses-current-status");

        public string CurrentUsage => routeBuilder.RouteForApi("licenses/licenses-current-usage");
    }
}
