/*
 * Global runbook run templates from the stored RouteBuilder. Each member is marked Obsolete, so
 * any use raises a compiler warning.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookRunRoutes
    {
        readonly RouteBuilder routeBuilder;
        public RunbookRunRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        [Obsolete("Please use project-scoped routes instead.")]
        public string Template => routeBuilder.RouteForApi("runbookRuns{/id}{?skip,take,ids,projects,environments,tenants,runbooks,taskState,partialName}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Index => routeBuilder.RouteForApi("runbookRuns{?skip,take,ids,projects,environments,tenants,runbooks,taskState,partialName}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Get => routeBuilder.RouteForApi("runbookRuns/{id}");
        /// <summary>
        /// CreateV1 uses the hyphenated runbook-runs segment, unlike the runbookRuns segment in the
        /// other members.
        /// </summary>
        [Obsolete("Please use project-scoped routes instead.")]
        public string CreateV1 => routeBuilder.RouteForApi("runbook-runs/create/v1");
    }
}
