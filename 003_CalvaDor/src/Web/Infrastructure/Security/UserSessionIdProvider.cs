/*
 * Finds the session id of the current request by reading and validating its auth cookie through
 * IUserSessionService, and yields null outside a request or when no valid payload comes back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Security;
using CalvaDor.Web.Infrastructure.Authentication;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class UserSessionIdProvider : IUserSessionIdProvider
    {
        private readonly IHttpContextAccessor contextAccessor;
        private readonly IUserSessionService userSessionService;

        public UserSessionIdProvider(IHttpContextAccessor contextAccessor, IUserSessionService userSessionService)
        {
            this.contextAccessor = contextAccessor;
            this.userSessionService = userSessionService;
        }

        public async Task<UserSessionId?> GetUserSessionIdOrDefault(CancellationToken cancellationToken)
        {
            var httpContext = contextAccessor.HttpContext;
            // Without an HttpContext there is no cookie to read, so the result is null instead of
            // an error.
            if (httpContext is null)
                return null;

            var payload = await userSessionService.TryGetAndValidateAuthCookiePayload(httpContext.Request, CancellationToken.None);
            // A null payload gives a null session id.
            return payload?.SessionId;
        }
    }
}
