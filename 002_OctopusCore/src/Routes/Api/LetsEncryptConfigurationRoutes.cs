/*
 * Builds Let's Encrypt configuration routes for the settings resource and for disabling it.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct LetsEncryptConfigurationRoutes
    {
        readonly RouteBuilder routeBuilder;
        public LetsEncryptConfigurationRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("letsencryptconfiguration");
        
        /// <summary>
        /// This is a fixed sub-path with no id or query variables.
        /// </summary>
        public string Disable => routeBuilder.RouteForApi("letsencryptconfiguration/disable");
    }
}
