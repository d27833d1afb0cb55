namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for lifecycles.
    /// </summary>
    public readonly struct LifecycleRoutes
    {
        readonly RouteBuilder routeBuilder;

        public LifecycleRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("lifecycles{/id}{?skip,take,ids,partialName}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("lifecycles{?skip,take,ids,partialName}");

        public string Get => routeBuilder.RouteForApi("lifecycles/{id}");

        /// <summary>
        /// Preview works on one id, while Previews takes a list of ids in the query.
        /// </summary>
        public string Preview => routeBuilder.RouteForApi("lifecycles/{id}/preview");

        public string Previews => routeBuilder.RouteForApi("lifecycles/previews{?ids}");

        /// <summary>
        /// Lists the projects that use the lifecycle.
        /// </summary>
        public string Projects => routeBuilder.RouteForApi("lifecycles/{id}/projects");
    }
}
