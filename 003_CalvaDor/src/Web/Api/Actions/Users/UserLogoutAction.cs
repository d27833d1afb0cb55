/*
 * Logs a user out by answering 200 with revocation cookies that the auth cookie service builds
 * from the current request, with no permission required.
 */
using Nancy;
using Nancy.Cookies;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserLogoutAction : CustomActionResponder<UserLogoutAction>
    {
        private readonly IAuthCookieService authCookieService;

        public UserLogoutAction(IAuthCookieService authCookieService)
        {
            this.authCookieService = authCookieService;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // The whole request is handed over, so the service decides which cookies to revoke.
            var cookies = authCookieService.CreateAuthRevocationCookies(Request);

            return new Response()
                .WithStatusCode(HttpStatusCode.OK)
                .WithCookies(cookies);
        }
    }
}
