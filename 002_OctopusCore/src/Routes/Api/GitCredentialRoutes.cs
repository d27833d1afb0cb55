/*
 * Builds git credential API routes for listing, single-item access and usage lookup.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct GitCredentialRoutes
    {
        readonly RouteBuilder routeBuilder;

        public GitCredentialRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("git-credentials{/id}{?skip,take,name}");

        public string Index => routeBuilder.RouteForApi("git-credentials{?skip,take,name}");

        public string Get => routeBuilder.RouteForApi("git-credentials/{id}");

        /// <summary>
        /// The usage route needs an id, which is a required path segment.
        /// </summary>
        public string Usage => routeBuilder.RouteForApi("git-credentials/{id}/usage");
    }
}
