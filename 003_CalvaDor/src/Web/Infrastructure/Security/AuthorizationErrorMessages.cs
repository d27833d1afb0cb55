/*
 * Holds the fixed user-facing texts used when authorization fails, and builds an anti-forgery help
 * hint suited to the caller. The antiforgery handler logs DefaultAntiforgeryReason when it has no
 * failure reason, and appends the result of GetAntiforgeryHelpMessage to its warning.
 */
using Microsoft.AspNetCore.Http;

namespace CalvaDor.Web.Infrastructure.Security
{
    public static class AuthorizationErrorMessages
    {
        public const string UnauthorizedMessage = "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled. Please contact your Octopus administrator.";
        public const string GuestUserFailureMessage = "Sorry, but you are signed in as an anonymous guest account, so your changes cannot be persisted. Please contact your Octopus administrator to request a standard user account instead.";
        public const string DefaultAntiforgeryReason = "A required anti-forgery token was not supplied or was invalid.";
        public const string UnspecifiedFailureReason = "Your authorization has been denied for an unspecified reason. Please contact your Octopus administrator.";

        /// <summary>
        /// Reads only the request headers: UserAgentParser guesses the client from them and the
        /// switch maps that guess to advice. The recognised .NET client gets API-key and upgrade
        /// advice, the recognised frontend gets refresh-and-sign-in advice, and any client not
        /// recognised falls to the default arm, which covers browsers, direct API use and tools in
        /// one message.
        /// </summary>
        public static string GetAntiforgeryHelpMessage(IHeaderDictionary requestHeaders)
        {
            var userAgent = UserAgentParser.GuessUserAgent(requestHeaders);
            return userAgent switch
            {
                UserAgentParser.UserAgent.OctopusDotNetClient =>
                    "Consider using an API Key for authentication. If you are using a tool provided by Octopus Deploy please upgrade to the latest version of that tool and try again.",
                UserAgentParser.UserAgent.OctopusFrontend =>
                    "Please refresh the browser page, then sign out and sign back in to Octopus Deploy again.",
                _ =>
                    "If you are using a browser, please refresh your browser page, then sign out and sign back in to Octopus Deploy again. If you are using the API directly please consider using an API Key for authentication. If you are using a tool provided by Octopus Deploy please upgrade to the latest version of that tool and try again."
            };
        }
    }
}
