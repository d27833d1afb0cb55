/*
 * Authenticates a request from a Bearer token in its Authorization header. A missing, unparsable
 * or non-Bearer header yields Anonymous, while a Bearer header with no token is rejected. Before
 * validation, the failed-attempt tracker is given the client IP, the token and several client
 * headers, and a Block answer rejects at once. The validator resolves users through the web auth
 * cache. On failure the attempt is recorded, a Delay answer adds a one-second wait, and the
 * validator's error text becomes the rejection message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Users;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Orchestration.Logging;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AccessTokenRequestAuthenticator : IAccessTokenRequestAuthenticator
    {
        readonly IAccessTokenValidator accessTokenValidator;
        readonly IWebAuthCache webAuthCache;
        readonly IFailedAccessTokenAuthenticationAttemptTracker failedAccessTokenAuthenticationAttemptTracker;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
        readonly TimeProvider timeProvider;

        public AccessTokenRequestAuthenticator(
            IWebAuthCache webAuthCache,
            IAccessTokenValidator accessTokenValidator,
            IFailedAccessTokenAuthenticationAttemptTracker failedAccessTokenAuthenticationAttemptTracker,
            IOriginalClientIpAddressRetriever originalClientIpAddressRetriever,
            TimeProvider timeProvider)
        {
            this.accessTokenValidator = accessTokenValidator;
            this.webAuthCache = webAuthCache;
            this.failedAccessTokenAuthenticationAttemptTracker = failedAccessTokenAuthenticationAttemptTracker;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
            this.timeProvider = timeProvider;
        }

        public async Task<OctopusAuthenticationResult> TryAuthenticateRequest(HttpContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var request = context.Request ?? throw new ArgumentNullException(nameof(context.Request));

            var authHeaders = request.Headers.Authorization;
            // With no Authorization header the value list is empty and the request passes on as
            // anonymous. Only the first value is parsed below.
            if (!authHeaders.Any())
            {
                return OctopusAuthenticationResult.Anonymous;
            }

            var success = System.Net.Http.Headers.AuthenticationHeaderValue.TryParse(authHeaders.First(), out var authHeaderValue);
            if (!success)
            {
                return OctopusAuthenticationResult.Anonymous;
            }

            // The scheme must match "Bearer" exactly and case-sensitively, so "bearer" is treated
            // as anonymous here.
            if (authHeaderValue.Scheme != "Bearer")
                return OctopusAuthenticationResult.Anonymous;
            var accessToken = authHeaderValue.Parameter;
            if (accessToken is null)
            {
                // A Bearer header with nothing after the scheme is rejected rather than passed on
                // as anonymous.
                return OctopusAuthenticationResult.Rejected(null);
            }

            // Falls back to the host name from the Host header when no original client IP is
            // found.
            var requestIpAddress = originalClientIpAddressRetriever.Get(request.HttpContext)?.ToString() ?? request.Host.Host;

            // Asked before validation, so a blocked source never reaches the validator, and
            // blocked attempts are not recorded as failures.
            var failedAttemptAction = await failedAccessTokenAuthenticationAttemptTracker.BeforeAttemptingAuthentication(requestIpAddress, accessToken, request.Headers.GetUserAgentHeaderValue(), request.Headers["HTTP_CLIENT_IP"].FirstOrDefault(), request.Headers["HTTP_X_FORWARDED_FOR"].FirstOrDefault(), request.Headers["REMOTE_ADDR"].FirstOrDefault(), cancellationToken);
            if (failedAttemptAction == InvalidLoginAction.Block)
            {
                return OctopusAuthenticationResult.Rejected("You have had too many failed authentication attempts in a short period of time. Please try again later.");
            }

            // The callback lets the validator look up the user for an identification token through
            // the web auth cache.
            var validationResult = await accessTokenValidator.ValidateAccessToken(accessToken, async (identificationToken, ct) => await webAuthCache.GetUserForIdentificationToken(identificationToken, ct), cancellationToken);
            if (validationResult.IsSuccess)
            {
                return OctopusAuthenticationResult.Authenticated(validationResult.Value, AuthenticationSourceDescriptor.AccessToken(validationResult.JsonWebToken));
            }

            failedAccessTokenAuthenticationAttemptTracker.RecordFailureForAccessToken(accessToken, requestIpAddress);

            if (failedAttemptAction == InvalidLoginAction.Delay)
            {
                // The wait runs on the injected TimeProvider, and cancelling the token ends it
                // with a cancellation exception instead of a rejection.
                await Task.Delay(TimeSpan.FromSeconds(1), timeProvider, cancellationToken);
            }

            return OctopusAuthenticationResult.Rejected(validationResult.ErrorString);
        }
    }
}
