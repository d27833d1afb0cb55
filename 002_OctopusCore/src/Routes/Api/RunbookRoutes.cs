/*
 * Global runbook templates built from the stored RouteBuilder. Every member is marked Obsolete, so
 * each use raises a compiler warning. RunbookRoutesForProject exposes most of these relative
 * templates under a project path, and adds a multi-tenant previews route that has no counterpart
 * here.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookRoutes
    {
        readonly RouteBuilder routeBuilder;
        public RunbookRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        [Obsolete("Please use project-scoped routes instead.")]
        public string Template => routeBuilder.RouteForApi("runbooks{/id}{?skip,take,ids,partialName,clone,projectIds}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Index => routeBuilder.RouteForApi("runbooks{?skip,take,ids,partialName}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Get => routeBuilder.RouteForApi("runbooks/{id}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookSnapshotTemplate => routeBuilder.RouteForApi("runbooks/{id}/runbookSnapshotTemplate");
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookRunTemplate => routeBuilder.RouteForApi("runbooks/{id}/runbookRunTemplate");
        /// <summary>
        /// Preview routes require environment. The tenant variant appends tenant as a further path
        /// segment, and includeDisabledSteps is an optional query flag.
        /// </summary>
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookRunPreview => routeBuilder.RouteForApi("runbooks/{id}/runbookRuns/preview/{environment}{?includeDisabledSteps}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookRunTenantPreview => routeBuilder.RouteForApi("runbooks/{id}/runbookRuns/preview/{environment}/{tenant}{?includeDisabledSteps}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string CreateRunbookRun => routeBuilder.RouteForApi("runbooks/{id}/run");
        /// <summary>
        /// Snapshots can be addressed by an optional name segment, and the list can be filtered
        /// with searchByName.
        /// </summary>
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookSnapshots => routeBuilder.RouteForApi("runbooks/{id}/runbookSnapshots{/name}{?skip,take,searchByName}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookEnvironments => routeBuilder.RouteForApi("runbooks/{id}/environments");
    }
}
