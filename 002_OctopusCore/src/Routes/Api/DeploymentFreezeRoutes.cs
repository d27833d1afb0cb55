/*
 * Builds deployment freeze route templates for a filtered Index and an id-or-collection Template.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DeploymentFreezeRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DeploymentFreezeRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;
        
        public string Index => routeBuilder.RouteForApi(
            "deploymentfreezes{?skip,take,ids,filter}");
        
        /// <summary>
        /// The concatenated pieces form one template. Its query set differs from Index: it drops
        /// filter and adds the name, scope, status and date variables.
        /// </summary>
        public string Template => routeBuilder.RouteForApi(
            "deploymentfreezes{/id}{?skip,take,ids," +
            "partialName," +
            "projectIds," +
            "tenantIds," +
            "environmentIds," +
            "includeComplete," +
            "status," +
            "effectiveDate}");
    }
}
