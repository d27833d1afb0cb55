/*
 * Logs the caller out by asking the cookie service for revocation cookies built from the current
 * request. It returns a 200 OK response with no body that sets those cookies.
 */
using Nancy;
using Nancy.Cookies;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api.Actions
{
    public class UserLogoutAction : CustomActionResponder<UserLogoutAction>
    {
        readonly IAuthCookieService authCookieService;

        public UserLogoutAction(IAuthCookieService authCookieService)
        {
            this.authCookieService = authCookieService;
        }

        protected override Response Execute()
        {
            var cookies = authCookieService.CreateAuthRevocationCookies(Request);

            return new Response()
                .WithCookies(cookies)
                .WithStatusCode(HttpStatusCode.OK);
        }
    }
}
