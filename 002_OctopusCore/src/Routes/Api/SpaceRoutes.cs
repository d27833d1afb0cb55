/*
 * Holds the API templates for spaces: a combined list-or-item Template, paged Index, single Get,
 * and per-space logo and search.
 */
using System;
using Octopus.TinyTypes;


namespace Octopus.Core.Routes.Api
{
    public readonly struct SpaceRoutes
    {
        readonly RouteBuilder routeBuilder;

        public SpaceRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Query variables expand in the order listed, so skip, ids, take here yields a different
        /// parameter order than Index.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("spaces{/id}{?skip,ids,take,partialName}");
        public string Index => routeBuilder.RouteForApi("spaces{?skip,take,ids,partialName}");
        public string Get => routeBuilder.RouteForApi("spaces/{id}");
        /// <summary>
        /// The cb query value is optional and appears only when supplied.
        /// </summary>
        public string Logo => routeBuilder.RouteForApi("spaces/{id}/logo{?cb}");
        public string Search => routeBuilder.RouteForApi("spaces/{id}/search{?keyword}");
    }
}
