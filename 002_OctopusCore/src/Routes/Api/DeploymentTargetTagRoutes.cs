/*
 * Builds deployment target tag routes, keyed by a tag variable rather than an id.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct DeploymentTargetTagRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DeploymentTargetTagRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// {/tag} is optional, so this template covers both the tag list and a single tag.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("deploymenttargettags{/tag}");

        public string Index => routeBuilder.RouteForApi("deploymenttargettags");
        
        public string Get => routeBuilder.RouteForApi("deploymenttargettags/{tag}");
    }
}
