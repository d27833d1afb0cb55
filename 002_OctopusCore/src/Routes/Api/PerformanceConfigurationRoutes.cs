/*
 * Exposes the single performanceconfiguration route, resolved through the RouteBuilder passed in
 * at construction, with no placeholders or query parameters.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct PerformanceConfigurationRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public PerformanceConfigurationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("performanceconfiguration");

    }
}
