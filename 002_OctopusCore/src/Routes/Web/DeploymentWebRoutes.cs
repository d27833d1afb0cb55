/*
 * Yields the UI template for showing one deployment; WebUrlResolver fills its {id} with a
 * deployment id.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct DeploymentWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public DeploymentWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("deployments/{id}");
    }
}
