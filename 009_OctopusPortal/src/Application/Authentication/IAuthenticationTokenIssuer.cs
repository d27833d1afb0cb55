/*
 * Declares how an authentication token is issued for a username, read back from the HTTP context,
 * and revoked.
 */
using System.Web;

namespace Octopus.Portal.Application.Authentication
{
    public interface IAuthenticationTokenIssuer
    {
        string GetUsernameFromToken(HttpContextBase httpContext);
        void IssueAuthenticationToken(HttpContextBase httpContext, string username, bool persistant);
        void Revoke(HttpContextBase httpContext);
    }
}
