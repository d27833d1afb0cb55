/*
 * Requires the authenticated principal to hold each listed permission somewhere within the
 * wildcard environment, project and tenant scopes. It does not filter any data. Each check is
 * delegated to the principal's `VerifyAuthorizedFor`, so any failure comes from that call and no
 * veto response is set here.
 */
using System;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class ScopedPermissionDeferredRule : IAuthorizationRule
    {
        /// <summary>
        /// Through `params`, a call with no arguments gives an empty array and is refused below. A
        /// null array comes only from an explicit null.
        /// </summary>
        public ScopedPermissionDeferredRule(params Permission[] requiredPermissions)
        {
            if (requiredPermissions == null)
            {
                throw new ArgumentNullException("requiredPermissions");
            }

            if (requiredPermissions.Length == 0)
            {
                throw new ArgumentOutOfRangeException("requiredPermissions", "At least one permission must be specified");
            }

            this.requiredPermissions = requiredPermissions;
        }

        public virtual string Description
        {
            get
            {
                // Each permission is wrapped in backticks and joined with "and", and the noun is
                // pluralized by the permission count.
                return string.Format(
                    "Access is restricted to users in teams with {0} {1} covering relevant resources.",
                    Humanize.ReadableJoin(requiredPermissions.Select(p => "`" + p + "`"), "and"),
                    Humanize.Plural("permission", requiredPermissions.Length)
                );
            }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // Authentication must have set the principal before this rule runs, or the checks
            // below would have no principal to run on.
            if (context.Principal == null)
            {
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");
            }

             // All permissions are checked, so the caller must hold every one of them, not just
             // any one.
             foreach (var permission in requiredPermissions)
             {
                 context.Principal.VerifyAuthorizedFor(
                     permission,
                     new[] { "environments-*", "projects-*", "tenants-*" }
                 );
             }
        }

        private readonly Permission[] requiredPermissions;
    }
}
