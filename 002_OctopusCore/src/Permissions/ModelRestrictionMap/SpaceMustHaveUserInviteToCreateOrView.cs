/*
 * Requires the UserInvite permission to view or create invitations, in both space and system
 * partitions. The space variant deliberately checks the permission on the principal's system view,
 * so a UserInvite grant held only inside a space does not count. Both classes share the same shape
 * and differ only in the principal type they receive.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Permissions.ModelRestrictionMap
{
    [NoApplicableSpacePermissions]
    public class SpaceMustHaveUserInviteToCreateOrView : SpaceDocumentRestriction<Invitation>
    {
        public override RestrictionResult CanViewDocumentType(ISpacePartitionPrincipal principal)
        {
            return HasUserInvitePermission(principal);
        }

        public override RestrictionResult CanCreate(Invitation model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasUserInvitePermission(principal);
        }

        // System permission, because invitations can be created for multiple spaces
        RestrictionResult HasUserInvitePermission(ISpacePartitionPrincipal principal)
        {
            // A principal lacking system UserInvite is vetoed here even if it can see the space.
            return principal.SwitchToSystemPrincipal().HasPermission(Permission.UserInvite);
        }
    }

    public class SystemMustHaveUserInviteToCreateOrView : SystemDocumentRestriction<Invitation>
    {
        public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal)
        {
            return HasUserInvitePermission(principal);
        }

        public override RestrictionResult CanCreate(Invitation model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return HasUserInvitePermission(principal);
        }

        RestrictionResult HasUserInvitePermission(ISystemPartitionPrincipal principal)
        {
            // Same check as the space variant; the principal is already system-scoped, so the call
            // applies no change of view before testing UserInvite.
            return principal.SwitchToSystemPrincipal().HasPermission(Permission.UserInvite);
        }
    }
}
