/*
 * Project-scoped release routes resolved through BareProjectRoute. Index addresses either the
 * release list or one release by version, through its optional /version segment.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ReleaseRoutesForProject
    {
        readonly ProjectScopedRoutes routes;
        public ReleaseRoutesForProject(ProjectScopedRoutes routes)
        {
            this.routes = routes;
        }

        public string Index => routes.BareProjectRoute("releases{/version}{?skip,take,searchByVersion}");
        public string Variables => routes.BareProjectRoute("releases/{id}/variables");
    }
}
