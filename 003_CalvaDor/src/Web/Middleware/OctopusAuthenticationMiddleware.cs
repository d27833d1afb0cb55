/*
 * Authenticates each request unless its endpoint carries SkipAuthenticationAttribute, sets
 * HttpContext.User to the cached principal for the authenticated user, and then runs antiforgery
 * validation. A rejected authentication stores a 401 ErrorFeature with challenge headers and ends
 * the request without calling next. A callback registered before authentication revokes or
 * refreshes the user session just before the response starts.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Octopus.Core.Security;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Authentication;
using Serilog;

namespace CalvaDor.Web.Middleware
{
    public class OctopusAuthenticationMiddleware
    {
        private const string DefaultAuthError = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled. Please contact your Octopus administrator.";
        private readonly RequestDelegate next;

        public OctopusAuthenticationMiddleware(RequestDelegate next)
        {
            this.next = next;
        }

        public async Task InvokeAsync(HttpContext context,
            IUserAuthenticator userAuthenticator,
            IUserSessionService userSessionService,
            IWebAuthCache authCache,
            ILogger logger)
        {
            using (ActivitySources.Default.StartActivity(nameof(OctopusAuthenticationMiddleware)))
            {
                // This is registered before authentication, so the session is revised even for
                // rejected or skipped requests; it uses the outer context's abort token.
                context.Response.OnStarting(async state =>
                    {
                        var httpContext = (HttpContext)state;
                        await userSessionService.RevokeOrRefreshUserSessionAsNecessary(httpContext, context.RequestAborted);
                        return;
                    },
                    context);

                var endpoint = context.GetEndpoint();
                // When authentication is skipped, authenticationResult stays null and antiforgery
                // validation gets a null user and a null source.
                var skipAuth = endpoint?.Metadata.GetMetadata<SkipAuthenticationAttribute>() != null;

                OctopusAuthenticationResult? authenticationResult = null;
                if (!skipAuth)
                {
                    authenticationResult = await userAuthenticator.AuthenticateRequest(context, context.RequestAborted);

                    if (authenticationResult.IsRejected)
                    {
                        // Returning here skips antiforgery validation and next;
                        // ErrorResponseWritingMiddleware reads this feature to write the 401.
                        var errResponse = CreateErrorFeature(context, authenticationResult.RejectedReason);
                        context.Features.Set(errResponse);
                        return;
                    }

                    if (authenticationResult.User != null)
                    {
                        var principal = await authCache.GetPrincipalFor(authenticationResult.User, authenticationResult.SourceDescriptor, context.RequestAborted);
                        context.User = principal;

                        logger.Debug("Request user authenticated: {Username}", context.User.Identity?.Name ?? "<anonymous>");
                    }
                    else
                    {
                        // An accepted request that has no user continues with no principal.
                        context.User = null;
                    }
                }

                userSessionService.PerformAntiforgeryValidationIfRequired(context, authenticationResult?.User, authenticationResult?.SourceDescriptor);
            }

            // The activity covers authentication only; downstream work runs outside it.
            await next(context);
        }

        private static ErrorFeature CreateErrorFeature(HttpContext context, string reason)
        {
            // A null rejection reason falls back to the generic message.
            reason ??= DefaultAuthError;

            // One challenge per scheme, each using the host without its port, for example Bearer
            // realm="example.com".
            var challengeHeader = new[]
            {
                $"OctopusApiKey realm=\"{context.Request.Host.Host}\"",
                $"Bearer realm=\"{context.Request.Host.Host}\""
            };

            return new ErrorFeature(new Error(reason) {Errors = [], ParsedHelpLinks = []}, StatusCodes.Status401Unauthorized)
            {
                Headers = { WWWAuthenticate = challengeHeader }
            };
        }
    }
}
