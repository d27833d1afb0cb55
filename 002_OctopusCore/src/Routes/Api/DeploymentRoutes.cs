namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for deployments.
    /// </summary>
    public readonly struct DeploymentRoutes
    {
        readonly RouteBuilder routeBuilder;

        public DeploymentRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        /// <summary>
        /// An optional id plus filters, so this one template covers a listing and a single
        /// deployment.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("deployments{/id}{?skip,take,ids,projects,environments,tenants,channels,taskState,partialName}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("deployments{?skip,take,ids,projects,environments,tenants,channels,taskState,partialName}");

        public string Get => routeBuilder.RouteForApi("deployments/{id}");

        /// <summary>
        /// A versioned, fixed path; a new version would get its own path.
        /// </summary>
        public string CreateV1 => routeBuilder.RouteForApi("deployments/create/untenanted/v1");
    }
}
