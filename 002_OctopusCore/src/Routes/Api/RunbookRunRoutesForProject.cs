/*
 * Runbook run routes for one project, built with BareProjectRoute. Template, Index and Get use the
 * same relative templates as the obsolete global RunbookRunRoutes, placed under the project path.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookRunRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public RunbookRunRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        public string Template => routes.BareProjectRoute("runbookRuns{/id}{?skip,take,ids,projects,environments,tenants,runbooks,taskState,partialName}");
        public string Index => routes.BareProjectRoute("runbookRuns{?skip,take,ids,projects,environments,tenants,runbooks,taskState,partialName}");
        public string Get => routes.BareProjectRoute("runbookRuns/{id}");
    }
}
