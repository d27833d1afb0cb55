/*
 * Yields the UI template for a runbook snapshot, with only the snapshot {id} left to fill in.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct RunbookSnapshotWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public RunbookSnapshotWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("snapshots/{id}");
    }
}
