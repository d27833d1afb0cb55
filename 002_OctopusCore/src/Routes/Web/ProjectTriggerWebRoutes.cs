/*
 * Gives the UI edit page template for a feed trigger, needing {projectIdOrSlug} plus the trigger
 * {id}.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ProjectTriggerWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ProjectTriggerWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Edit =>
            routeBuilder.RouteForWeb("projects/{projectIdOrSlug}/triggers/feed/edit/{id}");
    }
}
