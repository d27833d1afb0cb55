/*
 * Gives the UI edit path for a package feed, keyed by {feedIdOrName} under library/feeds.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct FeedWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public FeedWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Edit => routeBuilder.RouteForWeb("library/feeds/{feedIdOrName}");
    }
}
