/*
 * Space-partition restriction that runs the surface-area check on ScopedUserRole creates and
 * updates; deletes are not overridden here.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    [PermissionSurfaceAreaCheck]
    public class SpaceScopedUserRoleChangesMustNotEscalatePermissionsRestriction : SpaceDocumentRestriction<ScopedUserRole>
    {
        private readonly ScopedUserRoleSurfaceAreaChecker surfaceAreaChecker;

        public SpaceScopedUserRoleChangesMustNotEscalatePermissionsRestriction(ScopedUserRoleSurfaceAreaChecker surfaceAreaChecker)
        {
            this.surfaceAreaChecker = surfaceAreaChecker;
        }

        /// <summary>
        /// The checker expects a system-partition principal, so the space principal is switched
        /// first. The evaluator uses that principal to skip the check when the user holds
        /// AdministerSystem, and to load the user's existing access for comparison.
        /// </summary>
        public override RestrictionResult CanCreate(ScopedUserRole model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) =>
            surfaceAreaChecker.HasSurfaceAreaNotIncreased(model, principal.SwitchToSystemPrincipal(), queryExecutor);

        public override RestrictionResult CanUpdate(ScopedUserRole model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) =>
            surfaceAreaChecker.HasSurfaceAreaNotIncreased(model, principal.SwitchToSystemPrincipal(), queryExecutor);
    }
}
