/*
 * Trigger routes for one project, built with BareProjectRoute so no git ref appears. Template
 * filters by partialName, action type or category and runbook tags, while Index filters by ids and
 * runbooks.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectTriggerRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public ProjectTriggerRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }
        public string Template => routes.BareProjectRoute("triggers{?skip,take,partialName,triggerActionType,triggerActionCategory,runbooks,runbookTags}");
        public string Get => routes.BareProjectRoute("triggers/{id}");
        public string Index => routes.BareProjectRoute("triggers{?skip,take,ids,runbooks}");
    }
}
