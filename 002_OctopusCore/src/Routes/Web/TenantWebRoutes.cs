/*
 * Yields the UI template for one tenant page, placed after ~/app# and any space id.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct TenantWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public TenantWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("tenants/{id}");
    }
}
