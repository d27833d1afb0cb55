/*
 * Builds the Kubernetes monitor route template, which takes an optional id segment.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct KubernetesMonitorRoutes
    {
        readonly RouteBuilder routeBuilder;

        public KubernetesMonitorRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi($"observability/kubernetes-monitors{{/id}}");
    }
}
