/*
 * Builds RFC 6570 style API route templates for build information records. Each property calls
 * RouteForApi afresh, and {/id} adds a path segment only when an id is supplied.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct BuildInformationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public BuildInformationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;
        
        public string Template => routeBuilder.RouteForApi("build-information{/id}{?packageId,filter,partialPackageId,latest,skip,take,overwriteMode}");
        
        public string Get => routeBuilder.RouteForApi("build-information/{id}");
        
        public string Bulk => routeBuilder.RouteForApi("build-information/bulk{?ids}");
    }
}
