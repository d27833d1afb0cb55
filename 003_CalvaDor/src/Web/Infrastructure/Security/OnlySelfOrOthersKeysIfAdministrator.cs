/*
 * Guards API-key listing and changes in the same way as the self-or-administrator user rule, but
 * reads the `userId` route parameter. An empty ID gives Bad Request, and a foreign ID from a
 * non-administrator gives Forbidden with the description.
 */
using System;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Security;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OnlySelfOrOthersKeysIfAdministrator : IAuthorizationRule
    {
        public string Description
        {
            get { return "Only Octopus Administrators can list or modify the API keys of other users."; }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            var userId = (string) context.Parameters.userId;

            if (String.IsNullOrWhiteSpace(userId))
            {
                context.VetoResponse = ErrorResponse.BadRequest("No ID was provided.");
                return;
            }

            // The veto is left unset when the ID matches the caller ignoring case, or when the
            // caller is an administrator.
            if (!userId.Equals(OctopusPrincipal.Current.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.Current.IsOctopusAdministrator())
            {
                context.VetoResponse = ErrorResponse.Forbidden(Description);
            }
        }
    }
}
