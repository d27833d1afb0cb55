namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Templates for machine policies.
    /// </summary>
    public readonly struct MachinePolicyRoutes
    {
        readonly RouteBuilder routeBuilder;

        public MachinePolicyRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        public string Template => routeBuilder.RouteForApi("machinepolicies{/id}{?skip,take,ids,partialName}");

        //We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("machinepolicies{?skip,take,ids,partialName}");

        public string Get => routeBuilder.RouteForApi("machinepolicies/{id}");

        /// <summary>
        /// A fixed path giving the template for a new policy.
        /// </summary>
        public string GetTemplate => routeBuilder.RouteForApi("machinepolicies/template");

        /// <summary>
        /// Deployment targets and workers are paged separately.
        /// </summary>
        public string Machines => routeBuilder.RouteForApi("machinepolicies/{id}/machines{?skip,take}");

        public string Workers => routeBuilder.RouteForApi("machinepolicies/{id}/workers{?skip,take}");
    }
}
