/*
 * Holds the subscription API templates for listing, fetching one, or either through Template.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct SubscriptionRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SubscriptionRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Same query list as Index; the added optional {/id} segment turns it into a single-item
        /// URL when an id is set.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("subscriptions{/id}{?skip,take,ids,partialName,spaces}");
        public string Index=> routeBuilder.RouteForApi("subscriptions{?skip,take,ids,partialName,spaces}");
        public string Get => routeBuilder.RouteForApi("subscriptions/{id}");
    }
}
