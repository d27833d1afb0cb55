/*
 * Rejects a request for a user's information unless it names the caller's own user or the caller
 * is an Octopus administrator. It reads the `id` route parameter and reports the outcome by
 * setting the context's veto response, not by throwing.
 */
using System;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Security;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class OnlySelfOrOthersIfAdministrator : IAuthorizationRule
    {
        public string Description
        {
            get { return "Only Octopus Administrators can request user information about another user."; }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // `Parameters` is dynamic, so the cast is checked only at run time; a null value falls
            // through to the blank check below.
            var userId = (string) context.Parameters.id;

            if (String.IsNullOrWhiteSpace(userId))
            {
                context.VetoResponse = ErrorResponse.BadRequest("No ID was provided.");
                return;
            }

            // The ID match ignores case, so "users-1" counts as the caller's own ID "Users-1". The
            // request is refused only when the ID is someone else's and the caller is not an
            // administrator.
            if (!userId.Equals(OctopusPrincipal.Current.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.Current.IsOctopusAdministrator())
            {
                context.VetoResponse = ErrorResponse.Forbidden(Description);
            }
        }
    }
}
