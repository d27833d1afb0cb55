namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for interruptions.
    /// </summary>
    public readonly struct InterruptionRoutes
    {
        readonly RouteBuilder routeBuilder;

        public InterruptionRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// pendingOnly limits results to interruptions still waiting for a response.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("interruptions{/id}{?skip,take,regarding,pendingOnly,ids}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("interruptions{?skip,take,regarding,pendingOnly,ids}");

        public string Get => routeBuilder.RouteForApi("interruptions/{id}");

        public string Submit => routeBuilder.RouteForApi("interruptions/{id}/submit");

        /// <summary>
        /// Gives the user responsible for handling the interruption.
        /// </summary>
        public string Responsible => routeBuilder.RouteForApi("interruptions/{id}/responsible");
    }
}
