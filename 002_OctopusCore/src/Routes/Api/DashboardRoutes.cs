/*
 * Builds dashboard API route templates: a filtered overall dashboard and a dynamic dashboard.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DashboardRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DashboardRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("dashboard{?projectId,releaseId,selectedTenants,selectedTags,showAll,highestLatestVersionPerProjectAndEnvironment}");
        
        /// <summary>
        /// Its projects, environments and includePrevious inputs are all optional query variables.
        /// </summary>
        public string DynamicTemplate => routeBuilder.RouteForApi("dashboard/dynamic{?projects,environments,includePrevious}");
    }
}
