/*
 * Builds the deployment settings route relative to a project through ProjectScopedRoutes.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DeploymentSettingsRoutesForProject
    {
        readonly ProjectScopedRoutes _routes;
        
        public DeploymentSettingsRoutesForProject(ProjectScopedRoutes routes)
        {
            _routes = routes;
        }

        public string Get => _routes.Route("deploymentsettings");
    }
}
