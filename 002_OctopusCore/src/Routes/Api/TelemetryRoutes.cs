/*
 * Gives three fixed telemetry API routes for download, send and the last task, none taking
 * variables.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TelemetryRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TelemetryRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Download => routeBuilder.RouteForApi("telemetry/download");
        public string Send => routeBuilder.RouteForApi("telemetry/send");
        public string LastTask => routeBuilder.RouteForApi("telemetry/lastTask");
    }
}
