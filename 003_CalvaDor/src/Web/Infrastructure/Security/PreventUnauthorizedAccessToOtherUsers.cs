using System;
using Nancy;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Infrastructure.Errors;

namespace CalvaDor.Web.Infrastructure.Security
{
    /// <summary>
    /// Checks access to another user's account. Acting on yourself is always allowed. Otherwise the
    /// caller needs UserEdit, and also AdministerSystem when the target user is a system
    /// administrator.
    /// </summary>
    public class PreventUnauthorizedAccessToOtherUsers : IAuthorizationRule
    {
        private readonly string userIdParameterName;
        private readonly bool userIdIsOptional;

        public string Description => "To work with other users you must be granted the UserEdit permission. To work with a system administrator you also must be a system administrator.";

        /// <summary>
        /// userIdParameterName names the request parameter that holds the target user Id.
        /// </summary>
        public PreventUnauthorizedAccessToOtherUsers(string userIdParameterName, bool userIdIsOptional = false)
        {
            this.userIdParameterName = userIdParameterName;
            this.userIdIsOptional = userIdIsOptional;
        }

        /// <summary>
        /// Both properties are filled in by property injection and must be set before
        /// AuthorizeAction runs.
        /// </summary>
        public IOctopusPrincipalLoader OctopusPrincipalLoader { get; set; }

        public Nevermore.IRelationalTransaction Transaction { get; set; }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            string userId = context.Parameters[userIdParameterName];

            if (string.IsNullOrWhiteSpace(userId))
            {
                // With an optional Id, a missing value skips the check entirely. With a required
                // Id, it is treated as a wiring error and not as a denial.
                if (userIdIsOptional)
                    return;

                throw new Exception(
                    $"For the {GetType().Name} rule to be effective, we need to resolve a sensible UserId from the rule context. The parameter '{userIdParameterName}' resolved to '{userId}'. Please contact the Octopus support team for help. This is our mistake and we need to fix it.");
            }

            // If you're touching your own account, you're allowed to do that
            if (userId.Equals(context.Principal.Id, StringComparison.OrdinalIgnoreCase))
                return;

            // The caller principal must be unlimitedly authorized for users.
            var userPrincipal = context.Principal.LimitToSinglePartition(SystemPartition.Instance);

            // A system administrator may act on anyone, so the target user is never loaded.
            if (userPrincipal.IsAuthorizedFor(Permission.AdministerSystem))
                return;

            // Throws OctopusSecurityException when the caller lacks UserEdit, which stops the rule
            // before the target is looked up.
            userPrincipal.VerifyAuthorizedFor(Permission.UserEdit);

            // We need to determine if the target user is a system administrator.
            // This is necessary to stop a limited permission user from touching a system administrator account.
            // To do that, we just try to load the user and ask the principal loader to make one for us.
            // If that user is a system administrator, we require the caller principal to also have system-level admin permissions.
            var targetUser = Transaction.Load<User>(userId);

            // An unknown Id surfaces as not-found and not as a security denial.
            if (targetUser == null)
                throw new OctopusResourceNotFoundException(
                    $"For the {GetType().Name} rule to be effective, we need to load the target user and inspect its permission grants. The UserId '{userId}' does not exist in the database.");

            // The target's principal is built with a rule-named source only to inspect its grants.
            // It never becomes the current principal.
            var targetPrincipal = OctopusPrincipalLoader.GetPrincipalForUser(targetUser, AuthenticationSourceDescriptor.None(GetType().Name));

            var targetUserPrincipal = targetPrincipal.LimitToSinglePartition(SystemPartition.Instance);
            if (targetUserPrincipal.IsAuthorizedFor(Permission.AdministerSystem))
                userPrincipal.VerifyAuthorizedFor(Permission.AdministerSystem);
        }
    }
}
