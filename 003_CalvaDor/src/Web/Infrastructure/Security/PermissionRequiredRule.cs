/*
 * An authorization rule that requires the context's principal to hold every permission passed to
 * the constructor, verifying each one in turn with no scope arguments.
 */
using System;
using System.Linq;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class PermissionRequiredRule : IAuthorizationRule
    {
        readonly Core.Resources.Permission[] requiredPermissions;

        /// <summary>
        /// Null and empty lists are rejected, so the rule always demands at least one permission.
        /// </summary>
        public PermissionRequiredRule(params Core.Resources.Permission[] requiredPermissions)
        {
            if (requiredPermissions == null)
                throw new ArgumentNullException(nameof(requiredPermissions));

            if (requiredPermissions.Length == 0)
                throw new ArgumentOutOfRangeException(nameof(requiredPermissions), "At least one permission must be specified");

            this.requiredPermissions = requiredPermissions;
        }

        /// <summary>
        /// Wraps each name in backticks, joins the names with "and", and makes "permission" plural
        /// when more than one is listed.
        /// </summary>
        public virtual string Description => $"Access is restricted to users in teams with {Humanize.ReadableJoin(requiredPermissions.Select(p => "`" + p + "`"), "and")} {Humanize.Plural("permission", requiredPermissions.Length)}.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if (context.Principal == null)
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");

            // Every listed permission must pass, and the permissions are checked in array order.
            foreach (var requiredPermission in requiredPermissions)
            {
                context.Principal.VerifyAuthorizedFor(requiredPermission);
            }
        }
    }
}
