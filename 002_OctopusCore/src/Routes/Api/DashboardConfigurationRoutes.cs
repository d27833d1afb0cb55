/*
 * Builds the single, variable-free API route for the dashboard configuration resource.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DashboardConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DashboardConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;
        
        public string Template => routeBuilder.RouteForApi("dashboardconfiguration");
    }
}
