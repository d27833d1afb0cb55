/*
 * Builds the UI settings page template for one machine under infrastructure, after ~/app# and any
 * space id.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct MachineWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public MachineWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("infrastructure/machines/{id}/settings");
    }
}
