/*
 * Builds API routes for configuration sections, their values and metadata, plus fixed paths for
 * clearing the version control cache and reading feature toggles.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;

        public ConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Index => routeBuilder.RouteForApi("configuration");
        
        /// <summary>
        /// {/id} is optional, so this template covers both the section list and one section.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("configuration{/id}");
        
        public string Get => routeBuilder.RouteForApi("configuration/{id}");

        public string Values => routeBuilder.RouteForApi("configuration/{id}/values");
        
        public string Metadata => routeBuilder.RouteForApi("configuration/{id}/metadata");
        
        /// <summary>
        /// This path carries no variables, so it expands to the same string on every access.
        /// </summary>
        public string ClearCache => routeBuilder.RouteForApi("configuration/versioncontrol/clear-cache");

        public string ConfiguredFeatureToggles => routeBuilder.RouteForApi("configuration/feature-toggles");
    }
}
