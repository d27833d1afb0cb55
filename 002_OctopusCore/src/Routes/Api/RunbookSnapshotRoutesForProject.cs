/*
 * Project-scoped runbook snapshot routes, each resolved through BareProjectRoute so no git ref
 * enters the path.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookSnapshotRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public RunbookSnapshotRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        /// <summary>
        /// Unlike the obsolete global templates, Template and Index here also accept searchByName.
        /// </summary>
        public string Template => routes.BareProjectRoute("runbookSnapshots{/id}{?skip,take,ids,searchByName,publish}");
        public string Index => routes.BareProjectRoute("runbookSnapshots{?skip,take,ids,searchByName}");
        public string Get => routes.BareProjectRoute("runbookSnapshots/{id}");
        /// <summary>
        /// GetSnapshotsByName uses an optional name segment where the other routes use id. The same
        /// runbookSnapshots prefix can therefore address a snapshot by name.
        /// </summary>
        public string GetSnapshotsByName => routes.BareProjectRoute("runbookSnapshots{/name}{?skip,take,searchByName}");
        public string GetRunbookRuns => routes.BareProjectRoute("runbookSnapshots/{id}/runbookRuns{?skip,take}");
        public string RunbookRunTemplate => routes.BareProjectRoute("runbookSnapshots/{id}/runbookRuns/template");
        public string RunbookRunPreview => routes.BareProjectRoute("runbookSnapshots/{id}/runbookRuns/preview/{environment}{?includeDisabledSteps}");
        public string RunbookRunTenantPreview => routes.BareProjectRoute("runbookSnapshots/{id}/runbookRuns/preview/{environment}/{tenant}{?includeDisabledSteps}");
        /// <summary>
        /// SnapshotVariables and Variables are separate endpoints under the same snapshot id.
        /// </summary>
        public string SnapshotVariables => routes.BareProjectRoute("runbookSnapshots/{id}/snapshot-variables");
        public string Variables => routes.BareProjectRoute("runbookSnapshots/{id}/variables");
    }
}
