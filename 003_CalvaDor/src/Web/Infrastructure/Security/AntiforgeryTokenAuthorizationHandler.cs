using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Middleware;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AntiforgeryTokenAuthorizationHandler : AuthorizationHandler<AntiforgeryTokenHasBeenProvidedRequirement>
    {
        readonly IHttpContextAccessor httpContextAccessor;
        readonly IOriginalClientIpAddressRetriever originalClientIpAddressRetriever;
        readonly ILogger logger;

        public AntiforgeryTokenAuthorizationHandler(IHttpContextAccessor httpContextAccessor, IOriginalClientIpAddressRetriever originalClientIpAddressRetriever, ILogger logger)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.originalClientIpAddressRetriever = originalClientIpAddressRetriever;
            this.logger = logger;
        }

        /// <summary>
        /// Succeeds when no antiforgery result was recorded for the request, or when the result is
        /// valid. A recorded invalid result only logs; leaving the requirement unmet is what denies
        /// access.
        /// </summary>
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, AntiforgeryTokenHasBeenProvidedRequirement requirement)
        {
            await Task.CompletedTask;

            var httpContext = httpContextAccessor.HttpContext;

            // The AntiforgeryTokenAuthorizationHandler can't throw on skipped requests because
            // at the time we process the policies the HttpContext parameters we try to get `IAntiforgery` with
            // hasn't evaluated it's CanSkip function yet and won't be registered in the Dependency Injection container
            // at this point.
            if (!UserSessionService.TryGetAntiforgeryValidationResult(httpContext, out var antiforgeryResult)
                || antiforgeryResult.IsValidRequest)
            {
                // The basic X-Requested-With: XMLHttpRequest header could be inspected here
                // for added security, but jQuery and most browsers already implement that for us
                context.Succeed(requirement);
            }
            else
            {
                LogAntiforgeryWarning(httpContext, antiforgeryResult.FailureReason);
            }
        }

        /// <summary>
        /// A null failure reason is logged as the default message.
        /// </summary>
        void LogAntiforgeryWarning(HttpContext httpContext, string failureReason)
        {
            var ipAddress = originalClientIpAddressRetriever.Get(httpContext);
            var route = $"{httpContext.Request.Method} {httpContext.Request.Path}";
            var helpMsg = AuthorizationErrorMessages.GetAntiforgeryHelpMessage(httpContext.Request.Headers);
            logger.Warning(
                "It looks like we just prevented a cross-site request forgery (CSRF) attempt on your CalvaDor: {FailureReason}\nSource address: {IpAddress}\nRoute: {Route}\n{HelpMessage}",
                failureReason ?? AuthorizationErrorMessages.DefaultAntiforgeryReason,
                ipAddress,
                route,
                helpMsg);
        }
    }
}
