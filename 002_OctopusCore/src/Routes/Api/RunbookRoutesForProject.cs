/*
 * Project-scoped runbook routes, all resolved through BareProjectRoute. They stay under
 * projects/{projectId} with no git ref, even when the ProjectScopedRoutes holds one.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public RunbookRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        public string Template => routes.BareProjectRoute("runbooks{/id}{?skip,take,ids,partialName,clone,projectIds}");
        /// <summary>
        /// Index leaves out the ids filter that the obsolete global runbook Index accepts, keeping
        /// skip, take and partialName.
        /// </summary>
        public string Index => routes.BareProjectRoute("runbooks{?skip,take,partialName}");
        public string Get => routes.BareProjectRoute("runbooks/{id}");
        public string GetRunbookSnapshotTemplate => routes.BareProjectRoute("runbooks/{id}/runbookSnapshotTemplate");
        public string GetRunbookRunTemplate => routes.BareProjectRoute("runbooks/{id}/runbookRunTemplate");
        public string GetRunbookRunPreview => routes.BareProjectRoute("runbooks/{id}/runbookRuns/preview/{environment}{?includeDisabledSteps}");
        public string GetRunbookRunTenantPreview => routes.BareProjectRoute("runbooks/{id}/runbookRuns/preview/{environment}/{tenant}{?includeDisabledSteps}");
        /// <summary>
        /// GetRunbookRunTenantPreviews has no environment or tenant placeholders, unlike the two
        /// single-preview routes above it, and keeps only the optional includeDisabledSteps flag.
        /// </summary>
        public string GetRunbookRunTenantPreviews => routes.BareProjectRoute("runbooks/{id}/runbookRuns/previews{?includeDisabledSteps}");
        public string CreateRunbookRun => routes.BareProjectRoute("runbooks/{id}/run");
        public string GetRunbookSnapshots => routes.BareProjectRoute("runbooks/{id}/runbookSnapshots{/name}{?skip,take,searchByName}");
        public string GetRunbookEnvironments => routes.BareProjectRoute("runbooks/{id}/environments");
    }
}
