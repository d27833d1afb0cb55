/*
 * Builds the UI settings page template for an Argo CD instance, placed after ~/app# and any space
 * id from the builder.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ArgoCDInstanceWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ArgoCDInstanceWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("infrastructure/argocdinstances/{id}/settings");
    }
}
