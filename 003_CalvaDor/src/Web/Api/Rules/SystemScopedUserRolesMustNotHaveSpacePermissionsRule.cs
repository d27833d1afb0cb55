/*
 * Keeps a user role's space-level permissions consistent with where it is assigned. It queries
 * scoped user roles that use this role across all space partitions, with all permissions. A role
 * that grants space permissions is vetoed if any assignment has no space id. A role with no space
 * permissions is vetoed if any assignment has a space id.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SystemScopedUserRolesMustNotHaveSpacePermissionsRule  : PersistenceRule<UserRole, UserRoleResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public override string Description => "Will block any changes to this role where it adds or removes space level permissions which are incompatible with the partitions in which this role is currently being applied";

        protected override void AfterMapBeforeStore(UserRole model, UserRoleResource resource, ISpecialRuleContext context)
        {
            // The base query is narrowed two different ways below, one for each branch.
            var query = Transaction.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).Query<ScopedUserRole>()
                .Where(ur => ur.UserRoleId == model.Id);

            // True when the incoming resource grants at least one space permission.
            var isSystemRole = resource.GrantedSpacePermissions.Any();
            if (isSystemRole)
            {
                // An assignment with a null SpaceId is a system-level one.
                if (query.Where("SpaceId IS NULL").Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest("This role is associated at the System level and cannot contain Space level permissions");
                    return;
                }
            }
            else
            {
                // Here any assignment inside a space blocks the save.
                if (query.Where("SpaceId IS NOT NULL").Any())
                {
                    context.VetoResponse = ErrorResponse.BadRequest("This role is associated at the Space level and must contain at least one Space level permission");
                }
            }
        }
    }
}
