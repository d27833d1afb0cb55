/*
 * Runbook process routes for one project, resolved through BareProjectRoute. The snapshot template
 * route takes an optional runbookSnapshotId query parameter.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookProcessRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public RunbookProcessRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        public string Get => routes.BareProjectRoute("runbookProcesses/{id}");
        public string GetRunbookSnapshotTemplate => routes.BareProjectRoute("runbookProcesses/{id}/runbookSnapshotTemplate{?runbookSnapshotId}");
    }
}
