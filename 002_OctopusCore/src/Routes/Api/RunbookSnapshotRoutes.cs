/*
 * Global runbook snapshot templates built from the stored RouteBuilder. All of them are marked
 * Obsolete, so each use raises a compiler warning. They cover snapshot lookup, a snapshot's runs,
 * run templates and previews, and snapshot variables.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct RunbookSnapshotRoutes
    {
        readonly RouteBuilder routeBuilder;
        public RunbookSnapshotRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        [Obsolete("Please use project-scoped routes instead.")]
        public string Template => routeBuilder.RouteForApi("runbookSnapshots{/id}{?skip,take,ids,publish}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Index => routeBuilder.RouteForApi("runbookSnapshots{?skip,take,ids}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string Get => routeBuilder.RouteForApi("runbookSnapshots/{id}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string GetRunbookRuns => routeBuilder.RouteForApi("runbookSnapshots/{id}/runbookRuns{?skip,take}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string RunbookRunTemplate => routeBuilder.RouteForApi("runbookSnapshots/{id}/runbookRuns/template");
        /// <summary>
        /// The preview routes need environment, and the tenant form also needs tenant;
        /// includeDisabledSteps stays optional.
        /// </summary>
        [Obsolete("Please use project-scoped routes instead.")]
        public string RunbookRunPreview => routeBuilder.RouteForApi("runbookSnapshots/{id}/runbookRuns/preview/{environment}{?includeDisabledSteps}");
        [Obsolete("Please use project-scoped routes instead.")]
        public string RunbookRunTenantPreview => routeBuilder.RouteForApi("runbookSnapshots/{id}/runbookRuns/preview/{environment}/{tenant}{?includeDisabledSteps}");
        /// <summary>
        /// There is no plain Variables route here, whereas the project-scoped struct offers both
        /// SnapshotVariables and Variables.
        /// </summary>
        [Obsolete("Please use project-scoped routes instead.")]
        public string SnapshotVariables => routeBuilder.RouteForApi("runbookSnapshots/{id}/snapshot-variables");
    }
}
