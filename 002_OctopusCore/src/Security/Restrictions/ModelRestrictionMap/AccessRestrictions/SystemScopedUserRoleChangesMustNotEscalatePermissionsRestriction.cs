/*
 * System-partition restriction that sends each ScopedUserRole create or update through the shared
 * surface-area checker. It vetoes the save if it would grant permissions or scopes beyond those
 * the user holds. The principal is already a system principal, so it is passed on unchanged, and
 * deletes are left to the base class.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions
{
    public class SystemScopedUserRoleChangesMustNotEscalatePermissionsRestriction : SystemDocumentRestriction<ScopedUserRole>
    {
        private readonly ScopedUserRoleSurfaceAreaChecker surfaceAreaChecker;

        public SystemScopedUserRoleChangesMustNotEscalatePermissionsRestriction(
            ScopedUserRoleSurfaceAreaChecker surfaceAreaChecker)
        {
            this.surfaceAreaChecker = surfaceAreaChecker;
        }

        public override RestrictionResult CanCreate(ScopedUserRole model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) =>
            surfaceAreaChecker.HasSurfaceAreaNotIncreased(model, principal, queryExecutor);

        public override RestrictionResult CanUpdate(ScopedUserRole model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor) =>
            surfaceAreaChecker.HasSurfaceAreaNotIncreased(model, principal, queryExecutor);
    }
}
