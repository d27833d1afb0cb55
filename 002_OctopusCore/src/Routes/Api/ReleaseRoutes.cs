/*
 * Supplies release API templates from the stored RouteBuilder. They cover lookup, progression,
 * deployments, deployment templates and previews, snapshot variables and creation.
 */
using System;

namespace Octopus.Core.Routes.Api
{
    public readonly struct ReleaseRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ReleaseRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        /// <summary>
        /// Only Template accepts ignoreChannelRules; Index takes skip, take and ids alone.
        /// </summary>
        public string Template => routeBuilder.RouteForApi("releases{/id}{?skip,ignoreChannelRules,take,ids}");
        public string Index => routeBuilder.RouteForApi("releases{?skip,take,ids}");
        public string Get => routeBuilder.RouteForApi("releases/{id}");
        public string Progression => routeBuilder.RouteForApi("releases/{id}/progression");
        public string GetDeployments => routeBuilder.RouteForApi("releases/{id}/deployments{?skip,take}");
        public string DeploymentTemplate => routeBuilder.RouteForApi("releases/{id}/deployments/template");
        /// <summary>
        /// A single preview needs environment, and the tenant variant also needs tenant.
        /// includeDisabledSteps stays an optional query flag on each.
        /// </summary>
        public string DeploymentPreview => routeBuilder.RouteForApi("releases/{id}/deployments/preview/{environment}{?includeDisabledSteps}");
        public string DeploymentTenantPreview => routeBuilder.RouteForApi("releases/{id}/deployments/preview/{environment}/{tenant}{?includeDisabledSteps}");
        public string DeploymentTenantPreviewCollection => routeBuilder.RouteForApi("releases/{id}/deployments/previews/{?includeDisabledSteps}");
        public string SnapshotVariables => routeBuilder.RouteForApi("releases/{id}/snapshot-variables");
        /// <summary>
        /// Create is a fixed path ending in a v1 segment, with no placeholders.
        /// </summary>
        public string Create => routeBuilder.RouteForApi("releases/create/v1");
    }
}
