/*
 * Authorization rule that vetoes with an Unauthorized error response when there is no principal or
 * the principal is unauthenticated; in every other case it leaves VetoResponse unchanged.
 */
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AuthenticatedRule : IAuthorizationRule
    {
        public string Description => "Users must be authenticated to perform this action.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if (context.Principal == null || context.Principal.IsUnauthenticated())
                context.VetoResponse =
                    ErrorResponse.Unauthorized(context.Request,
                        "You must be logged in to request this resource or provide a valid API key. " +
                        "Your account may have been disabled, please contact your Octopus administrator.");
        }
    }
}
