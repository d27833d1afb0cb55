/*
 * Builds the variable-free API route for the maintenance configuration resource.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct MaintenanceConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;
        public MaintenanceConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("maintenanceconfiguration");
    }
}
