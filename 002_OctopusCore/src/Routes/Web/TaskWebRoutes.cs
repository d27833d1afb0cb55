/*
 * Yields the UI template for a task page; MixedScopedWebRoutes hands it its builder, space-scoped
 * or not.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct TaskWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public TaskWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("tasks/{id}");
    }
}
