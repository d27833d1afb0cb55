/*
 * Supplies the single telemetry configuration API route, built by RouteForApi when Template is
 * read.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TelemetryConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TelemetryConfigurationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("telemetryconfiguration");
    }
}
