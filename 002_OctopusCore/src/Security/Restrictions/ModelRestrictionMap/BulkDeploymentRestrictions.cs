/*
 * Decides access to bulk deployments by checking the caller's permission for the project in every
 * target environment and against the tenant scope. Viewing, creating and updating go through one
 * shared helper, while deletion is left to the system runner. The definition at the end registers
 * this restriction as the only rule for BulkDeployment.
 */
using System.Linq;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    [ApplicableSpacePermissions(Permission.DeploymentCreate, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class BulkDeploymentRestriction : SpaceDocumentRestriction<BulkDeployment>
    {
        /// <summary>
        /// The type-level view check is unscoped: it only asks whether the principal holds
        /// DeploymentView at all.
        /// </summary>
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal) => principal.HasPermission(Permission.DeploymentView);

        /// <summary>
        /// Only the system runner passes; DeploymentDelete is the permission passed into the
        /// result.
        /// </summary>
        public override RestrictionResult CanDeleteDocumentType(ISpacePartitionPrincipal principal) => principal.IsSystemRunner().ToRestrictionResult(Permission.DeploymentDelete);

        public override RestrictionResult CanView(BulkDeployment model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => GetRestrictionResultFor(model, principal, Permission.DeploymentView);

        public override RestrictionResult CanCreate(BulkDeployment model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => GetRestrictionResultFor(model, principal, Permission.DeploymentCreate);

        /// <summary>
        /// Updating needs DeploymentCreate, the same permission as creating, not a separate edit
        /// permission.
        /// </summary>
        public override RestrictionResult CanUpdate(BulkDeployment model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => GetRestrictionResultFor(model, principal, Permission.DeploymentCreate);

        /// <summary>
        /// The model is ignored; deletion depends only on whether the principal is the system
        /// runner.
        /// </summary>
        public override RestrictionResult CanDelete(BulkDeployment model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => principal.IsSystemRunner().ToRestrictionResult(Permission.DeploymentDelete);

        /// <summary>
        /// Builds one scoped authorization query for each deployment environment, using the project
        /// and either the listed tenant ids or all tenants. It allows only when every environment
        /// is allowed, otherwise returning the first denial in environment order. Example:
        /// environments A and B, A allowed and B denied, returns B's denial. With no environments,
        /// All is true on the empty list, so the result is Allow.
        /// </summary>
        public static RestrictionResult GetRestrictionResultFor(BulkDeployment bulkDeployment, ISpacePartitionPrincipal principal, Permission permission)
        {
            var results = bulkDeployment.GetDeploymentEnvironments().Select(e =>
            {
                var query = principal
                    .When.Using(permission)
                    .ForProject(bulkDeployment.ProjectId)
                    .ForEnvironment(e);
                // Tenanted bulk deployments are checked against their own tenant ids; untenanted
                // ones must be authorized for all tenants.
                var queryWithPermissions = bulkDeployment.IsTenantedDeployments
                    ? query.ForTenants(bulkDeployment.GetDeploymentTenantIds().ToArray())
                    : query.ForAllTenants();

                return queryWithPermissions.GetAuthorizationResult().ToRestrictionResult(permission);
            }).ToList();

            return results.All(r => r.IsAllowed)
                ? RestrictionResult.Allow()
                : results.First(r => !r.IsAllowed);
        }
    }
    
    public class BulkDeploymentRestrictionDefinition : SpaceDocumentRestrictionDefinition<BulkDeployment, BulkDeploymentId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<BulkDeployment, BulkDeploymentId> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<BulkDeploymentRestriction>();
        }
    }
}
