/*
 * Authorization rule that demands one system-level permission before an action runs. The
 * constructor throws for any route scoping other than System and for any permission that cannot
 * apply at system level, so a bad setup fails when the rule is built rather than on a request.
 * AuthorizeAction narrows the principal to the system partition and asks it to verify that
 * permission.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class ActionLevelPermissionRule : IAuthorizationRule
    {
        private readonly Permission requiredPermission;

        public ActionLevelPermissionRule(Permission requiredPermission, RouteScoping routeScoping)
        {
            if (routeScoping != RouteScoping.System)
            {
                throw new Exception($"Invalid RouteScoping: {routeScoping}. Can only use ActionLevelPermissions with system RouteScoping.");
            }

            if (!requiredPermission.CanApplyAtSystemLevel())
            {
                throw new Exception($"Invalid ActionLevelPermission {requiredPermission}. Can only use system level permissions as ActionLevelPermission.");
            }

            this.requiredPermission = requiredPermission;
        }

        public virtual string Description => "Access is restricted to users in teams with `" + requiredPermission + "`permission.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // A missing principal means the rule was wired before authentication, so it throws
            // instead of setting a veto.
            if (context.Principal == null)
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");

            ((IAuthorizingPrincipal) context.Principal.LimitToSinglePartition(SystemPartition.Instance)).VerifyAuthorizedFor(requiredPermission);
        }
    }
}
