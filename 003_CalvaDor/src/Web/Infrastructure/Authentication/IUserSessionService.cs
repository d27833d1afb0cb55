/*
 * Contract for user session cookies, extending IAuthCookieCreator. It reads and validates the auth
 * cookie payload from a request and checks antiforgery for a user and authentication source. It
 * creates and applies auth cookies for a token and session duration. It revokes or refreshes the
 * session tied to a request.
 */
using System;
using Octopus.Core.Diagnostics;
using Octopus.Core.Model.Users;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public interface IUserSessionService : IAuthCookieCreator
    {
        Task<OctopusCookie> TryGetAndValidateAuthCookiePayload(HttpRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Synchronous and void, so a failed check can only surface through an exception or a side
        /// effect on the context.
        /// </summary>
        void PerformAntiforgeryValidationIfRequired(
            HttpContext context,
            IUser user,
            AuthenticationSourceDescriptor sourceDescriptor);

        /// <summary>
        /// forceSecureCookie and userSessionId default to null so callers may omit them; they
        /// follow the cancellation token because C# requires optional parameters to come last.
        /// </summary>
        Task CreateAndApplyAuthCookies(
            HttpContext context,
            Guid token,
            TimeSpan sessionDuration,
            bool requestAppearsToBeHttps,
            CancellationToken cancellationToken,
            bool? forceSecureCookie = null,
            string? userSessionId = null);
                    
        Task RevokeOrRefreshUserSessionAsNecessary(
            HttpContext context,
            CancellationToken cancellationToken);
                    
        Task RevokeUserSessionIfUnauthorized(
            HttpContext context,
            CancellationToken cancellationToken);
                    
        Task RevokeUserSession(
            HttpContext context,
            CancellationToken cancellationToken);
    }
}
