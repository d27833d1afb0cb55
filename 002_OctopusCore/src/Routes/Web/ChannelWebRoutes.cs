/*
 * Gives the UI edit page template for a channel, which needs both {projectIdOrSlug} and the
 * channel {id} filled in.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct ChannelWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public ChannelWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Edit => routeBuilder.RouteForWeb("projects/{projectIdOrSlug}/deployments/channels/edit/{id}");
    }
}
