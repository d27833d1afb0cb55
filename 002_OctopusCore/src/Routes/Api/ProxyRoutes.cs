/*
 * Produces proxy API templates from the stored RouteBuilder. Template adds an optional /id to
 * Index's query filters, and Get requires the id.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ProxyRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ProxyRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("proxies{/id}{?skip,take,ids,partialName}");
        public string Index => routeBuilder.RouteForApi("proxies{?skip,take,ids,partialName}");
        public string Get => routeBuilder.RouteForApi("proxies/{id}");
    }
}
