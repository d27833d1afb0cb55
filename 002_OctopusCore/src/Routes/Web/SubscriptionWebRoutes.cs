/*
 * Yields the UI template for a subscription under configuration; WebUrlResolver fills {id} from
 * the string it is given.
 */
namespace Octopus.Core.Routes.Web
{
    public readonly struct SubscriptionWebRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public SubscriptionWebRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Show => routeBuilder.RouteForWeb("configuration/subscriptions/{id}");
    }
}
