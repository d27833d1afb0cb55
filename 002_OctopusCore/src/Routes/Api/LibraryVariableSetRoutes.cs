namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for library variable sets.
    /// </summary>
    public readonly struct LibraryVariableSetRoutes
    {
        readonly RouteBuilder routeBuilder;

        public LibraryVariableSetRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// contentType filters the sets by their kind of content.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("libraryvariablesets{/id}{?skip,contentType,take,ids,partialName}");

        // We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("libraryvariablesets{?skip,contentType,take,ids,partialName}");

        public string Get => routeBuilder.RouteForApi("libraryvariablesets/{id}");

        /// <summary>
        /// Lists where a single set is used.
        /// </summary>
        public string Usages => routeBuilder.RouteForApi("libraryvariablesets/{id}/usages");
    }
}
