/*
 * Global runbook process templates from the stored RouteBuilder. Every member is marked Obsolete,
 * so each use raises a compiler warning; RunbookProcessRoutesForProject builds the same Get path
 * under a project base with BareProjectRoute.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookProcessRoutes
    {
        readonly RouteBuilder routeBuilder;
        public RunbookProcessRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        [Obsolete("Please use project-scoped routes instead.")]
        public string Template => routeBuilder.RouteForApi("runbookProcesses{/id}{?skip,take,ids}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Index => routeBuilder.RouteForApi("runbookProcesses{?skip,take,ids}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Get => routeBuilder.RouteForApi("runbookProcesses/{id}");
    }
}
