namespace Octopus.Core.Routes.Api
{
    /// <summary>
    /// Routes for issue trackers.
    /// </summary>
    public readonly struct IssueTrackersRoutes
    {
        readonly RouteBuilder routeBuilder;

        public IssueTrackersRoutes(RouteBuilder routeBuilder) => this.routeBuilder = routeBuilder;

        // We can not share the query string with Template, as HAL does not fill out the templated query string
        public string Index => routeBuilder.RouteForApi("issuetrackers{?skip,take,ids,partialName}");

        /// <summary>
        /// Tests the connection to the GitHub issue tracker.
        /// </summary>
        public string GitHubConnectivityCheck => routeBuilder.RouteForApi($"githubissuetracker/connectivitycheck");
    }
}
