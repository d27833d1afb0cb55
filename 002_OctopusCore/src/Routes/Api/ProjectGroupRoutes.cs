/*
 * Builds project group API templates from the stored RouteBuilder, including the paged list of
 * projects within one group.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectGroupRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ProjectGroupRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Template differs from Index only by the optional /id segment. Expanding it without an id
        /// yields the same collection path as Index.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("projectgroups{/id}{?skip,take,ids,partialName}");
        public string Index => routeBuilder.RouteForApi("projectgroups{?skip,take,ids,partialName}");
        public string Get => routeBuilder.RouteForApi("projectgroups/{id}");
        public string Projects => routeBuilder.RouteForApi("projectgroups/{id}/projects{?skip,take}");
    }
}
