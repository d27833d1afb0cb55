/*
 * Guards manual deployment freeze overrides, which are system documents, with a check made in the
 * space of the overridden deployment. The definition registers one custom restriction whose
 * create, update, delete and view checks all call the same helper, so viewing an override needs
 * the same permission as changing it. The helper first reads the referenced freezes to choose the
 * permission, then loads the deployment to find its space.
 */
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ManualDeploymentFreezeOverrideRestrictionDefinition : SystemDocumentRestrictionDefinition<ManualDeploymentFreezeOverride, DeploymentFreezeOverrideId>
    {
        /// <summary>
        /// Adds only the custom restriction below; no conventional rules apply.
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ManualDeploymentFreezeOverride, DeploymentFreezeOverrideId> restrictionBuilder)
            => restrictionBuilder.AddCustomRestriction<ManualDeploymentFreezeOverrideRestriction>();
 
        [PermissionSurfaceAreaCheck]
        public class ManualDeploymentFreezeOverrideRestriction : SystemDocumentRestriction<ManualDeploymentFreezeOverride>
        {
            /// <summary>
            /// Read-only stores set in the constructor: freezes are read to choose the permission,
            /// and deployments are read to find the space.
            /// </summary>
            IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;

            public ManualDeploymentFreezeOverrideRestriction(
                IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
                IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore)
            {
                this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
                this.deploymentDocumentStore = deploymentDocumentStore;
            }
            
            RestrictionResult ValidateProjectFreeze(ManualDeploymentFreezeOverride model, ISystemPartitionPrincipal principal)
            {
                // If any referenced freeze has a null, empty or whitespace OwnerId, ProjectEdit is
                // required; otherwise ReleaseView is. For example, one owned freeze plus one with
                // a whitespace OwnerId needs ProjectEdit, and an empty FreezeIds list needs
                // ReleaseView.
                var permission = deploymentFreezeDocumentStore.TryGetMany(model.FreezeIds).Any(f => string.IsNullOrWhiteSpace(f.OwnerId))
                    ? Permission.ProjectEdit
                    : Permission.ReleaseView;
                // Project edit and release view are space permissions, so the check moves to the
                // space of the overridden deployment; this loads that deployment.
                var deployment = deploymentDocumentStore.Get(model.DeploymentId);
                // The chosen permission is checked against the principal switched to the
                // deployment's space, not against the system partition.
                return principal.SwitchToSpacePrincipal(deployment.SpaceId).HasPermission(permission);
            }

            public override RestrictionResult CanCreate(ManualDeploymentFreezeOverride model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => ValidateProjectFreeze(model, principal);

            public override RestrictionResult CanUpdate(ManualDeploymentFreezeOverride model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => ValidateProjectFreeze(model, principal);

            public override RestrictionResult CanDelete(ManualDeploymentFreezeOverride model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => ValidateProjectFreeze(model, principal);

            public override RestrictionResult CanView(ManualDeploymentFreezeOverride model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
                => ValidateProjectFreeze(model, principal);
        }
    }
}
