/*
 * Holds the context for a SPA request: a validated command carrying the user, request settings,
 * client info, server settings and the feature toggles read when it is built, plus settable task
 * and approval counts. An extension on HttpRequest reads the API client name and version headers.
 * Only when that client is the MCP client does it also parse the User-Agent header for the MCP
 * client's own name and version. Any value that cannot be found comes back as null.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Octopus.Features;
using Octopus.Node.Extensibility.Api.Infrastructure.Validation;
using CalvaDor.MessageContracts.Legacy;
using CalvaDor.Middleware.Logging;

namespace CalvaDor.Legacy.Controllers
{
    public sealed class SpaRequestInfoEx : ValidatedCommand
    {
        public SpaRequestInfoEx(
            User user,
            ClientRequestSettings requestSettings,
            ClientInfo clientInfo,
            ServerSettings spaServerSettings)
        {
            User = user ?? throw new ArgumentNullException(nameof(user));
            RequestSettings = requestSettings ?? throw new ArgumentNullException(nameof(requestSettings));
            ClientInfo = clientInfo ?? throw new ArgumentNullException(nameof(clientInfo));
            ServerConfigurationSettings = spaServerSettings ?? throw new ArgumentNullException(nameof(spaServerSettings));
            // The toggle array is read once, here, when the command is constructed.
            FeatureToggles = FeatureToggle.GetAllToggles();
        }

        public User User { get; }
        public ClientRequestSettings RequestSettings { get; }
        public ClientInfo ClientInfo { get; }
        public ServerSettings ServerConfigurationSettings { get; }
        public Features.FeatureToggle[] FeatureToggles { get; }
        /// <summary>
        /// These three counts are not set by the constructor; they start at zero until a caller
        /// assigns them.
        /// </summary>
        public int NewTasksCount { get; set; }
        public int OldTasksCount { get; set; }
        public int ApprovalsCount { get; set; }
    }

    public static partial class SpaRequestInfoExtension
    {
        /// <summary>
        /// The parentheses around the client part are optional. For "octopus-mcp-server/1.2
        /// (ide/3.4)", clientName is "ide" and clientVersion is "3.4". The clientName group takes
        /// any run of characters other than a slash, so it may contain spaces.
        /// </summary>
        [GeneratedRegex(@"octopus-mcp-server/(?<mcpVersion>[\d\.]+) \(?(?<clientName>[^/]+)/(?<clientVersion>[\d\.]+)\)?")]
        private static partial Regex MCPVersionRegex();

        public static (string? ApiClient, string? ApiClientVersion, string? McpClientName, string? McpClientVersion) GetClientDetails(
            this HttpRequest? request)
        {
            string? apiClient = null;
            string? apiClientVersion = null;
            string? mcpClientName = null;
            string? mcpClientVersion = null;
            // Both headers must be present; if either is missing, or the request is null, all four
            // results stay null.
            if (request != null && request.TryGetApiClientHeader(out var clientName)
                                && request.TryGetApiClientVersionHeader(out var clientVersion))
            {
                apiClient = clientName;
                apiClientVersion = clientVersion;
                // The MCP fields are copied only on a successful parse, so a failed parse leaves
                // them null, not the empty strings the local function sets.
                if (clientName == KnownClientTypes.MCP && TryParseMcpUserAgent(request, out var mcpName, out var mcpVersion))
                {
                    mcpClientName = mcpName;
                    mcpClientVersion = mcpVersion;
                }
            }

            return (apiClient, apiClientVersion, mcpClientName, mcpClientVersion);

            bool TryParseMcpUserAgent(HttpRequest r, out string clientName, out string clientVersion)
            {
                clientName = string.Empty;
                clientVersion = string.Empty;
                // A missing or null User-Agent header gives a null match, which the next line
                // treats as a failed parse.
                var match = r.TryGetUserAgentHeader(out var ua) && ua != null ? MCPVersionRegex().Match(ua): null;
                if (match == null || !match.Success) return false;
                clientName = match.Groups["clientName"].Value;
                clientVersion = match.Groups["clientVersion"].Value;
                return true;
            }
        }
    }
}
