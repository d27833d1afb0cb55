/*
 * Authorization rule that vetoes a request with a Forbidden error response when its anti-forgery
 * check failed or was made for a different principal. AuthorizeAction reads the validation result
 * that AuthCookieService stored on the Nancy context. On failure it logs a system warning with the
 * source address and route, and it picks a help message from a guess at the client's user agent.
 */
using System.Collections.Generic;
using System.Text;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Authentication;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class AntiforgeryTokenValidatedRule : IAuthorizationRule
    {
        const string DefaultAntiforgeryReason = "A required anti-forgery token was not supplied or was invalid.";

        private static readonly Dictionary<UserAgentParser.UserAgent, string> HelpMessages = new Dictionary<UserAgentParser.UserAgent, string>
        {
            {UserAgentParser.UserAgent.OctopusDotNetClient, "Consider using an API Key for authentication. If you are using a tool provided by Octopus Deploy please upgrade to the latest version of that tool and try again."},
            {UserAgentParser.UserAgent.OctopusJavaScriptClient, "Please refresh the browser page, then sign out and sign back in to Octopus Deploy again."},
            {UserAgentParser.UserAgent.Unknown, "If you are using a browser, please refresh your browser page, then sign out and sign back in to Octopus Deploy again. If you are using the API directly please consider using an API Key for authentication. If you are using a tool provided by Octopus Deploy please upgrade to the latest version of that tool and try again."}
        };

        public string Description =>
                    "This action requires a valid anti-forgery token, obtained at login, to be passed in the "
                    + ApiConstants.AntiforgeryTokenHttpHeaderName + " header.";

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // Without a principal there is no identification token to compare against, so the
            // request passes.
            if (context.Principal == null) return;

            // A missing stored result and a NotRequired result both skip the check entirely.
            if (!AuthCookieService.TryGetAntiforgeryValidationResult(context.NancyContext, out var antiforgeryValidationResult) ||
                antiforgeryValidationResult == AntiforgeryValidationResult.NotRequired)  return;

            // A valid token still fails unless it was issued for this principal's identification
            // token, so a token from another session is rejected.
            if (antiforgeryValidationResult.IsValidRequest &&
                    antiforgeryValidationResult.IdentificationToken == context.Principal.IdentificationToken) return;

            // The warning is logged before the veto, so every rejected request leaves a record in
            // the system log.
            LogWarning(context.Request, antiforgeryValidationResult.FailureReason);

            var extraHelpMessage = GetBestHelpMessage(context.Request);

            string message = $"A required anti-forgery token was not supplied or was invalid. {extraHelpMessage}";

            context.VetoResponse = ErrorResponse.Forbidden(message);
        }

        /// <summary>
        /// Falls back to the Unknown entry when the guessed agent has no message, so some help text
        /// is always returned.
        /// </summary>
        static string GetBestHelpMessage(Request request)
        {
            var guessAtUserAgent = UserAgentParser.GuessUserAgent(request);

            if (HelpMessages.TryGetValue(guessAtUserAgent, out var helpMessage))
                return helpMessage;

            return HelpMessages[UserAgentParser.UserAgent.Unknown];
        }

        /// <summary>
        /// The default reason applies only when the argument is omitted; a null FailureReason
        /// passed in is appended as an empty string.
        /// </summary>
        void LogWarning(Request request, string reason = DefaultAntiforgeryReason)
        {
            var warning = new StringBuilder();

            warning.AppendLine("It looks like we just prevented a cross-site request forgery (CSRF) attempt on your CalvaDor: " + reason);
            warning.AppendLine("Source address: " + request.UserHostAddress);
            warning.AppendLine($"Route: {request.Method} {request.Url}");
            warning.AppendLine(GetBestHelpMessage(request));

            Log.System().Warn(warning.ToString());
        }
    }
}
