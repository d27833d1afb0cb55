/*
 * Authenticates a request from its auth cookie. The session service extracts and validates the
 * cookie payload, and the payload's identification token is resolved to a user through the web
 * auth cache. The user must exist, be active, and accept the payload's issue time. A missing
 * cookie passes on as anonymous, while a cookie that fails any user check is rejected with no
 * message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AuthCookieRequestAuthenticator : IAuthCookieRequestAuthenticator
    {
        readonly IUserSessionService userSessionService;
        readonly IWebAuthCache authCache;

        public AuthCookieRequestAuthenticator(IUserSessionService userSessionService, IWebAuthCache authCache)
        {
            this.userSessionService = userSessionService;
            this.authCache = authCache;
        }

        public async Task<OctopusAuthenticationResult> TryAuthenticateRequest(HttpContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var request = context.Request ?? throw new ArgumentNullException(nameof(context.Request));

            var authCookiePayload = await userSessionService.TryGetAndValidateAuthCookiePayload(request, cancellationToken);
            if (authCookiePayload == null)
            {
                // No auth cookie, try the next authenticator
                // (we don't want to reject here and prevent the next authenticator from running)
                return OctopusAuthenticationResult.Anonymous;
            }

            var user = await authCache.GetUserForIdentificationToken(authCookiePayload.Token, cancellationToken);
            // The checks short-circuit in order, so a null user is never dereferenced and an
            // inactive user's ValidateAccessToken is never called.
            if (user is null || !user.IsActive || !user.ValidateAccessToken(authCookiePayload.IssuedAt))
            {
                // Bad auth cookie, reject the request
                return OctopusAuthenticationResult.Rejected(null);
            }

            // Marks the authentication source as the auth cookie, so no token or key detail is
            // attached.
            return OctopusAuthenticationResult.Authenticated(user, AuthenticationSourceDescriptor.AuthCookie);
        }
    }
}
