/*
 * Supplies the single upgrade configuration API route, built by RouteForApi on each read.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct UpgradeConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public UpgradeConfigurationRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("upgradeconfiguration");
    }
}
