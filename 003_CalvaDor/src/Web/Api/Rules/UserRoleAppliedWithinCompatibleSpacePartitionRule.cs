/*
 * Vetoes a scoped user role when the scope does not fit the role's permissions. A role with space
 * permissions cannot be used without a SpaceId, and a role without them cannot be used with one.
 * After mapping and before the store, the role is loaded by id from the resource.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class UserRoleAppliedWithinCompatibleSpacePartitionRule : PersistenceRule<ScopedUserRole, Core.Resources.ScopedUserRoleResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public override string Description => "Will block any changes to this role that attempt to grant space or system level permissions within an incompatible space partition";

        protected override void AfterMapBeforeStore(ScopedUserRole model, Core.Resources.ScopedUserRoleResource resource, ISpecialRuleContext context)
        {
            var role = Transaction.ForSystemContext().AsUserWithAllPermissions().Load<UserRole>(resource.UserRoleId);

            // A role that cannot be found is vetoed and the method returns early, because both
            // later checks read its permission lists.
            if (role == null)
            {
                context.VetoResponse = ErrorResponse.BadRequest($"Could not find the UserRole with id {resource.UserRoleId}");
                return;
            }

            // A null SpaceId means a system-level assignment. Any granted space permission vetoes
            // it, and the message lists those permissions.
            if (resource.SpaceId == null && role.GrantedSpacePermissions.Any())
            {
                context.VetoResponse = ErrorResponse.BadRequest($"You cannot use a role with Space level permissions at the System level. Space level permissions: {string.Join(",", role.GrantedSpacePermissions)}");
            }

            // The two conditions cannot both hold, so at most one veto is set here. This message
            // lists the role's system permissions because it has no space permissions.
            if (resource.SpaceId != null && role.GrantedSpacePermissions.None())
            {
                context.VetoResponse = ErrorResponse.BadRequest($"You cannot use a role without any Space level permissions at the Space level. Permissions: {string.Join(",", role.GrantedSystemPermissions)}");
            }
        }
    }
}
