/*
 * Authenticates a request by API key. The locator supplies a candidate key; without one, the
 * request passes on as anonymous to other authenticators. Otherwise the failed-attempt tracker is
 * given the client IP, the key and several client headers, and a Block answer rejects at once. A
 * key that matches a user authenticates that user. Otherwise the failure is recorded, a Delay
 * answer adds a one-second wait, and a rejection message is built that never contains the key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.Core.Model.Users;
using Octopus.Core.Repositories;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Orchestration.Logging;
using Octopus.Shared.Links;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class ApiKeyRequestAuthenticator : IApiKeyRequestAuthenticator
    {
        readonly IApiKeyLocator locator;
        readonly IUserQuerier userQuerier;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
        readonly IFailedApiKeyAuthenticationAttemptTracker failedApiKeyAuthenticationAttemptTracker;
        readonly TimeProvider timeProvider;

        public ApiKeyRequestAuthenticator(IApiKeyLocator locator, IUserQuerier userQuerier, IOriginalClientIpAddressRetriever originalClientIpAddressRetriever, IFailedApiKeyAuthenticationAttemptTracker failedApiKeyAuthenticationAttemptTracker, TimeProvider timeProvider)
        {
            this.locator = locator;
            this.userQuerier = userQuerier;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
            this.failedApiKeyAuthenticationAttemptTracker = failedApiKeyAuthenticationAttemptTracker;
            this.timeProvider = timeProvider;
        }

        public async Task<OctopusAuthenticationResult> TryAuthenticateRequest(HttpContext context, CancellationToken cancellationToken)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            var request = context.Request ?? throw new ArgumentNullException(nameof(context.Request));

            var locatorResult = locator.Locate(request);
            if (!locatorResult.IsSuccessful)
            {
                // The client may have supplied an identity token (AD auth, etc.)
                // so we should let it pass through to other authenticators
                return OctopusAuthenticationResult.Anonymous;
            }

            var candidateApiKey = locatorResult.Key;

            // Falls back to the Host header's host name when no original client IP is available.
            var requestIpAddress = originalClientIpAddressRetriever.Get(request.HttpContext)?.ToString() ?? request.Host.Host;
            // Checked before the user lookup, so a blocked source never triggers the query, and
            // blocked attempts are not recorded as failures.
            var action = await failedApiKeyAuthenticationAttemptTracker.BeforeAttemptingAuthentication(requestIpAddress, candidateApiKey, request.Headers.GetUserAgentHeaderValue(), request.Headers["HTTP_CLIENT_IP"].FirstOrDefault(), request.Headers["HTTP_X_FORWARDED_FOR"].FirstOrDefault(), request.Headers["REMOTE_ADDR"].FirstOrDefault(), cancellationToken);
            if (action == InvalidLoginAction.Block)
            {
                return OctopusAuthenticationResult.Rejected("You have had too many failed authentication attempts in a short period of time. Please try again later.");
            }

            // DON'T pass along the API key in the failure message - we might log it!
            var userApiKey = await userQuerier.TryGetByApiKey(candidateApiKey, cancellationToken);
            if (userApiKey != null)
            {
                // The descriptor records which stored API key matched.
                return OctopusAuthenticationResult.Authenticated(userApiKey.User, AuthenticationSourceDescriptor.ApiKey(userApiKey.ApiKey));
            }

            // Recorded only after a failed lookup, keyed by the candidate key and the IP.
            failedApiKeyAuthenticationAttemptTracker.RecordFailure(candidateApiKey, requestIpAddress);

            if (action == InvalidLoginAction.Delay)
            {
                // Waits on the injected TimeProvider; cancelling the token ends the wait with a
                // cancellation exception.
                await Task.Delay(TimeSpan.FromSeconds(1), timeProvider, cancellationToken);
            }

            // An ordinal prefix check picks the message. A key with the prefix gets a plain "not
            // valid" text. A key without it gets a hint showing the prefix followed by
            // ApiKeyEntropyBytes 'X' characters. Both messages end with the help link created for
            // "ApiKey".
            return OctopusAuthenticationResult.Rejected((candidateApiKey.StartsWith(ApiKey.Prefix, StringComparison.Ordinal)
                ? "The API key you provided was not valid. Please double-check your API key and try again."
                : $"The API key you provided was not valid and doesn't start with \"{ApiKey.Prefix}\" as expected. Please use the entire API key which should look something like this \"{ApiKey.Prefix}{new string('X', ApiKey.ApiKeyEntropyBytes)}\".") +
                " For instructions on finding your API key, please visit: " + OctoLink.Create("ApiKey"));
        }
    }
}
