/*
 * Builds URI template strings for the calvadornodes API resource. Each property hands a relative
 * template to RouteBuilder.RouteForApi, which runs again every time the property is read.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct CalvaDorNodeRoutes
    {
        private readonly RouteBuilder routeBuilder;

        public CalvaDorNodeRoutes()
        {
            routeBuilder = default(RouteBuilder);
        }

        /// <summary>
        /// In URI template syntax, {/id} is an optional path segment and {?...} lists optional
        /// query parameters. One template therefore covers both the collection and a single node.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("calvadornodes{/id}{?skip,take,ids,partialName}");
        public string Index => routeBuilder.RouteForApi("calvadornodes{?skip,take,ids,partialName}");
        public string Ping => routeBuilder.RouteForApi("calvadornodes/ping");
        public string Details => routeBuilder.RouteForApi("calvadornodes/{id}/details");
        public string Get => routeBuilder.RouteForApi("calvadornodes/{id}");
        public string Summary => routeBuilder.RouteForApi("calvadornodes/summary");
    }
}
