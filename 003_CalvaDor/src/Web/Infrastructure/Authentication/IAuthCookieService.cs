/*
 * Extends the auth cookie creator with several operations. It reads the cookie payload through a
 * try-pattern out parameter and runs antiforgery validation for a user and authentication source.
 * It also builds revocation cookies for a request, and revokes or refreshes cookies on a context
 * or a response.
 */
using Nancy;
using Nancy.Cookies;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IAuthCookieService : IAuthCookieCreator
    {
        bool TryGetAuthCookiePayload(Request request, out OctopusCookie authCookiePayload);
        void PerformAntiforgeryValidationIfRequired(NancyContext context, IUser user, AuthenticationSourceDescriptor sourceDescriptor);
        INancyCookie[] CreateAuthRevocationCookies(Request request);
        void RevokeOrRefreshAuthCookiesAsNecessary(NancyContext context);
        void RevokeAuthCookiesAsNecessary(NancyContext context, Response response);
    }
}
