/*
 * Logs a warning after a request from an older .NET client, detected through IAutomationContext,
 * when the request ended with a user set. The warning recommends at least version 4.43.0.
 */
using Microsoft.AspNetCore.Http;
using Octopus.Core.AutomationContexts;
using Octopus.Versioning.Semver;
using Serilog;

namespace CalvaDor.Web.Middleware
{
    internal class OctopusClientOldVersionWarningMiddleware
    {
        /// <summary>
        /// Versions below this threshold, compared as semantic versions, trigger the warning; for
        /// example, 4.40.0 warns and 4.43.0 does not.
        /// </summary>
        static readonly SemanticVersion MinimumClientVersion = new("4.43.0");
        readonly ILogger logger;
        readonly RequestDelegate next;

        public OctopusClientOldVersionWarningMiddleware(RequestDelegate next, ILogger logger)
        {
            this.next = next;
            this.logger = logger;
        }

        /// <summary>
        /// Extra InvokeAsync parameters are resolved from the request's services on each call, so
        /// the automation context belongs to the current request.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, IAutomationContext automationContext)
        {
            // The check runs after the pipeline so that context.User shows whatever authentication
            // set.
            await next(context);

            // We don't really care if they were rejected when checking if the client is too old
            if (!automationContext.IsOctopusDotNetClient || context.User is null || automationContext.OctopusDotNetClientVersion >= MinimumClientVersion)
                return;

            // When execution reaches this point with no version, the second message is logged, and
            // it omits the version.
            if (automationContext.OctopusDotNetClientVersion != null)
            {
                logger.Warning(
                    "Detected version {ClientVersion} of the OctopusClient. For optimal use we recommend upgrading OctopusClient to at least version {MinimumClientVersion}, along with any Octopus build server extensions to their latest version. The request was performed by the user {Username} using {UserAgent}",
                    automationContext.OctopusDotNetClientVersion,
                    MinimumClientVersion,
                    context.User?.Identity?.Name,
                    automationContext.RawUserAgent);
            }
            else
            {
                logger.Warning(
                    "Earlier version of OctopusClient detected. For optimal use we recommend upgrading OctopusClient to at least version {MinimumClientVersion}, along with any Octopus build server extensions to their latest version. The request was performed by the user {Username} using {UserAgent}",
                    MinimumClientVersion,
                    context.User?.Identity?.Name,
                    automationContext.RawUserAgent);
            }
        }
    }
}
