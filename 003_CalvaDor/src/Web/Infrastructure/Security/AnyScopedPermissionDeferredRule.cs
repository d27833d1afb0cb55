using System;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Requires any of the specified permissions, across any team scope. At the end of the user authorization flow, the required
    /// scopes will be detected from teams granting some of these permissions
    /// </summary>
    public class AnyScopedPermissionDeferredRule : IAuthorizationRule
    {
        private readonly Permission[] permissions;

        /// <summary>
        /// Rejects a null or empty list when the rule is built, so the rule can never be built
        /// without a permission to check.
        /// </summary>
        public AnyScopedPermissionDeferredRule(params Permission[] permissions)
        {
            if (permissions == null) throw new ArgumentNullException("permissions");
            if (permissions.Length == 0) throw new ArgumentOutOfRangeException("permissions", "At least one permission must be specified");

            this.permissions = permissions;
        }

        public virtual string Description
        {
            get
            {
                return string.Format("Access is restricted to users in teams with either {0} {1} covering relevant resources.",
                    Humanize.ReadableJoin(permissions.Select(p => "`" + p + "`"), "and"),
                    Humanize.Plural("permission", permissions.Length));
            }
        }

        /// <summary>
        /// Throws if no principal is set, so this rule must run after authentication.
        /// </summary>
        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if (context.Principal == null)
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");

            // Passes if any of the permissions is held under any environment, project or tenant
            // scope. This only gates entry, and the scopes that apply are found later from the
            // granting teams.
            context.Principal.VerifyAuthorizedForAny(permissions, "environments-*", "projects-*", "tenants-*");
        }
    }
}
