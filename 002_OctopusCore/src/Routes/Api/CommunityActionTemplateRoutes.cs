namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for community action templates and their per-space install state.
    /// </summary>
    public readonly struct CommunityActionTemplateRoutes
    {
        readonly RouteBuilder routeBuilder;

        public CommunityActionTemplateRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// An optional id makes this one template serve both listing and fetching a single item.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("communityactiontemplates{/id}{?skip,take,ids}");

        public string Get => routeBuilder.RouteForApi("communityactiontemplates/{id}");

        // We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("communityactiontemplates{?skip,take,ids}");

        /// <summary>
        /// Both id and spaceId are required path segments, so this route points at one space's
        /// installed copy.
        /// </summary>
        public string InstalledTemplate => routeBuilder.RouteForApi("communityactiontemplates/{id}/actiontemplate/{spaceId}");

        /// <summary>
        /// cb is a cache-buster parameter, so a new logo is fetched once its value changes.
        /// </summary>
        public string Logo => routeBuilder.RouteForApi("communityactiontemplates/{id}/logo{?cb}");

        public string Installation => routeBuilder.RouteForApi("communityactiontemplates/{id}/installation/{spaceId}");
    }
}
