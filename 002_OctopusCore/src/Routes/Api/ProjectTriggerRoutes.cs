/*
 * Global project trigger templates built from the stored RouteBuilder. Both members are marked
 * Obsolete, so any use raises a compiler warning pointing callers to the project-scoped routes.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ProjectTriggerRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ProjectTriggerRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        [Obsolete("Please use project-scoped routes instead.")]
        public string Template => routeBuilder.RouteForApi("projecttriggers{/id}{?skip,take,ids,runbooks}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Index => routeBuilder.RouteForApi("projecttriggers{?skip,take,ids,runbooks}");
    }
}
