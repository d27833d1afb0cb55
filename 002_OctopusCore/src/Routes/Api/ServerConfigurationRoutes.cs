/*
 * Gives two API route strings for server configuration: the base resource and its settings
 * subresource, each produced by RouteForApi whenever the property is read.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ServerConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public ServerConfigurationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("serverconfiguration");
        public string Settings => routeBuilder.RouteForApi("serverconfiguration/settings");
    }
}
