/*
 * Holds the tag set API templates for listing, fetching, and the sort order resource.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Routes.Api
{
    public readonly struct TagSetRoutes
    {
        readonly RouteBuilder routeBuilder;

        public TagSetRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string Template => routeBuilder.RouteForApi("tagsets{/id}{?skip,take,ids,partialName,scopes,types}");
        public string Get => routeBuilder.RouteForApi("tagsets/{id}");
        public string Index => routeBuilder.RouteForApi("tagsets{?skip,take,ids,partialName,scopes,types}");
        /// <summary>
        /// SortOrder has no variables, so it expands to the same fixed path on every call.
        /// </summary>
        public string SortOrder => routeBuilder.RouteForApi("tagsets/sortorder");
    }
}
