/*
 * Gives collection-level project API templates from the stored RouteBuilder. Routes for a single
 * project come from the ProjectScopedRoutes hierarchy instead.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ProjectRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Template also accepts clone, which Index does not, alongside the shared name, paging,
        /// ids and partialName filters.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("projects{/id}{?name,skip,ids,clone,take,partialName,clonedFromProjectId}");
        public string Index => routeBuilder.RouteForApi("projects{?name,skip,take,ids,partialName,clonedFromProjectId}");
        public string Pulse => routeBuilder.RouteForApi("projects/pulse{?projectIds}");
        public string ExperimentalSummaries => routeBuilder.RouteForApi("projects/experimental/summaries{?ids,isVersionControlled}");
    }
}
