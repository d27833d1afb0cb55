/*
 * Scheduled trigger routes for one project, built with BareProjectRoute under triggers/scheduled.
 * Index adds partialName to the filters that Template accepts, and Show places an edit segment
 * before the id.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ScheduledTriggerRoutesForProject
    {
        readonly ProjectScopedRoutes routes;

        public ScheduledTriggerRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }
        public string Template => routes.BareProjectRoute("triggers/scheduled{/id}{?skip,take,ids}");
        public string Index => routes.BareProjectRoute("triggers/scheduled{?skip,take,partialName,ids}");
        public string Get => routes.BareProjectRoute("triggers/scheduled/{id}");
        public string Show => routes.BareProjectRoute("triggers/scheduled/edit/{id}");
    }
}
