/*
 * An authorization rule that vetoes every request from a guest principal with 403 unless its
 * method is GET or HEAD. Requests with a null principal and requests from other users are left
 * alone.
 */
using Nancy;
using Octopus.Core.Configuration;
using Octopus.Core.OfflineDrop;
using CalvaDor.Web.Configuration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Infrastructure
{
    public class ReadOnlyGuestAccessRule : IAuthorizationRule
    {
        public string Description { get; private set; }
        
        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if ((context.Principal != null) && context.Principal.IsGuestUser())
            {
                // The comparison is exact and case-sensitive, so POST, PUT and DELETE from a guest
                // are all vetoed.
                if ((context.Request.Method != "GET") && (context.Request.Method != "HEAD"))
                {
                    context.VetoResponse = ErrorResponse.Forbidden(
                        "Sorry, but you are signed in as an anonymous guest account, so your changes cannot be persisted. Please contact your Octopus administrator to request a standard user account instead.");
                }
            }
        }
    }
}
