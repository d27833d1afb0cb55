/*
 * Stops callers without system administration from creating or updating a user role that includes
 * the administer-system permission, with both overrides sharing one static check.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class UserRoleMustNotIncludeSystemAdminForNonAdminRestriction : SystemDocumentRestriction<UserRole>
{
    public override RestrictionResult CanUpdate(UserRole model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Check(model, principal);
    }

    public override RestrictionResult CanCreate(UserRole model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return Check(model, principal);
    }

    static RestrictionResult Check(UserRole model, ISystemPartitionPrincipal principal)
    {
        var isSystemAdminPermission = Permission.AdministerSystem;
        // Both conditions must hold for a veto. A role without the permission passes for anyone,
        // and a caller who holds it may grant it. Other system permissions are not examined here.
        if (model.GetSystemPermissions().Contains(isSystemAdminPermission) &&
            !principal.HasPermission(isSystemAdminPermission).IsAllowed)
        {
            return RestrictionResult.Veto($"You do not have permission to grant {isSystemAdminPermission} to user role. Missing permission: {isSystemAdminPermission}");
        }

        return RestrictionResult.Allow();
    }
}
