/*
 * Builds space-scoped release templates, including progression, deployments, deployment previews
 * and snapshot variables.
 */
using System;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Routes.Api
{
    public class ReleaseRoutes : SpaceScopedRoutes
    {
        public ReleaseRoutes(Lazy<ISpecificSpacePartition> spacePartition) : base(spacePartition)
        {
        }

        /// <summary>
        /// Template accepts ignoreChannelRules, which Index does not.
        /// </summary>
        public string Template => Route("releases{/id}{?skip,ignoreChannelRules,take,ids}");
        public string Index => Route("releases{?skip,take,ids}");

        public string Get => Route("releases/{id}");
        public string Progression => Route("releases/{id}/progression");
        public string GetDeployments => Route("releases/{id}/deployments{?skip,take}");
        /// <summary>
        /// DeploymentTemplate is a fixed child of a release's deployments with no further
        /// placeholder.
        /// </summary>
        public string DeploymentTemplate => Route("releases/{id}/deployments/template");
        public string DeploymentPreview => Route("releases/{id}/deployments/preview/{environment}{?includeDisabledSteps}");
        /// <summary>
        /// The tenant preview is the environment preview with an extra {tenant} segment; both
        /// accept includeDisabledSteps.
        /// </summary>
        public string DeploymentTenantPreview => Route("releases/{id}/deployments/preview/{environment}/{tenant}{?includeDisabledSteps}");
        public string SnapshotVariables => Route("releases/{id}/snapshot-variables");
    }
}
