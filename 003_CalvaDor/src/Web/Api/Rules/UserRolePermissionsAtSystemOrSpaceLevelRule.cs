/*
 * Before a user role is mapped, this rule vetoes the save with a Bad Request if the resource
 * grants invalid permissions. A space permission is invalid if it applies only at system level. A
 * system permission is invalid if it cannot apply at system level. Both problems are reported in
 * one message.
 */
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class UserRolePermissionsAtSystemOrSpaceLevelRule : PersistenceRule<UserRole, UserRoleResource>
    {
        public override string Description => "Will block any invalid permission configuration";

        protected override void BeforeMap(UserRole model, UserRoleResource resource, ISpecialRuleContext context)
        {
            // The null-conditional operator keeps this list null when the resource has no space
            // permissions, so the checks below test for null before counting.
            var grantedPermissions = resource.GrantedSpacePermissions?
                .Where(p => p.AppliesAtSystemLevelOnly()).ToList();

            var grantedSystemPermissions = resource.GrantedSystemPermissions?
                .Where(p => !p.CanApplyAtSystemLevel()).ToList();

            // Stays null unless at least one invalid permission is found, and the veto at the end
            // depends on that.
            string validationMessage = null;
            if (grantedPermissions != null && grantedPermissions.Any())
            {
                validationMessage = grantedPermissions.Any()
                    ? $"The following are not valid Space permissions: {string.Join(", ", grantedPermissions)}. "
                    : "";
            }

            if (grantedSystemPermissions != null && grantedSystemPermissions.Any())
            {
                // If only system permissions are invalid, validationMessage is still null here; C#
                // treats null as empty when concatenating, so the message starts with the system
                // text.
                validationMessage += grantedSystemPermissions.Any()
                    ? $"The following are not valid System permissions: {string.Join(", ", grantedSystemPermissions)}. "
                    : "";
            }

            if (validationMessage != null)
            {
                // Setting VetoResponse stops the save, and the client receives the accumulated
                // text, for example "The following are not valid Space permissions: X. ".
                context.VetoResponse = ErrorResponse.BadRequest(validationMessage);
            }
        }
    }
}
