/*
 * Rejects a scoped user role that points at the Space Manager role while restricting it by
 * project, environment, tenant or project group. Unscoped assignments pass without loading
 * anything. A scoped one loads the role named in the resource, with system context and all
 * permissions, and vetoes if that role is missing or is the Space Manager role.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class SpaceManagerCannotBeScopedRule  : PersistenceRule<ScopedUserRole, ScopedUserRoleResource>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }
        public override string Description => "Will block using the Space Manager role along with scopes";

        protected override void AfterMapBeforeStore(ScopedUserRole model, ScopedUserRoleResource resource, ISpecialRuleContext context)
        {
            // Any one non-empty scope list is enough to trigger the check.
            if (model.ProjectIds.Any() || model.EnvironmentIds.Any() || model.TenantIds.Any() || model.ProjectGroupIds.Any())
            {
                // The role id comes from the incoming resource, not from the mapped model.
                var userRole = Transaction.ForSystemContext().AsUserWithAllPermissions().Load<UserRole>(resource.UserRoleId);
                if (userRole == null)
                {
                    context.VetoResponse = ErrorResponse.BadRequest($"Could not find the UserRole with id {resource.UserRoleId}");
                    return;
                }

                // The id comparison ignores case, so any casing of the Space Manager role id is
                // blocked.
                if ("userroles-spacemanager".Equals(userRole.Id, System.StringComparison.OrdinalIgnoreCase))
                {
                    context.VetoResponse = ErrorResponse.BadRequest($"You cannot use scopes to restrict the Space Manager role");
                }
            }
        }
    }
}
