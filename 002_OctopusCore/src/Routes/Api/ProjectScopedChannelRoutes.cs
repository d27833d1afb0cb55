/*
 * Channel routes for one project. Each is resolved through BareProjectRoute on the
 * ProjectScopedRoutes given at construction, so none of them carries a git ref.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectScopedChannelRoutes
    {
        readonly ProjectScopedRoutes routes;

        public ProjectScopedChannelRoutes(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }
        public string Index => routes.BareProjectRoute("channels{/id}{?skip,take,partialName}");
        public string Self => routes.BareProjectRoute("channels/{id}");
        /// <summary>
        /// Get is an alias of Self and yields the identical template.
        /// </summary>
        public string Get => Self;
        public string GetReleases => routes.BareProjectRoute("channels/{id}/releases{?skip,take,searchByVersion}");
        public string Order => routes.BareProjectRoute("channels/order");
    }
}
