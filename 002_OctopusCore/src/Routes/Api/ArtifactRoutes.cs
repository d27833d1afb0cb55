/*
 * Supplies URI templates for artifact endpoints, placed after ~/api and any space id carried by
 * the injected builder.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ArtifactRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ArtifactRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("artifacts{/id}{?skip,take,regarding,ids,partialName,order}");
        public string Index => routeBuilder.RouteForApi("artifacts{?skip,take,regarding,ids,partialName,order}");
        public string Get => routeBuilder.RouteForApi("artifacts/{id}");
        /// <summary>
        /// {/filename} is optional, so content can be addressed with or without a trailing file
        /// name segment.
        /// </summary>
        public string GetContent => routeBuilder.RouteForApi("artifacts/{id}/content{/filename}");
    }
}
