/*
 * Contributes web portal settings to the configure command: CORS, framing, HSTS, CSP, referrer
 * policy, web server choice and trusted proxies. Each handler logs the value and then writes it to
 * the web portal configuration store, which is held as a Lazy and resolved only when a handler
 * runs. Values are parsed inside the handlers, so malformed text fails after its log line. Every
 * option except webServer passes the flags (false, false, true); webServer passes (false, true,
 * false).
 */
using System;
using System.Collections.Generic;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.WebPortal;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.HostServices.Web;
using Octopus.Shared;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Web.Configuration
{
    public class WebConfigureCommands : IContributeToConfigureCommand
    {
        readonly ILogger logger;
        /// <summary>
        /// Held as a Lazy so that listing the options never builds the store.
        /// </summary>
        readonly Lazy<WebPortalConfigurationStore> webConfigurationStore;

        public WebConfigureCommands(
            ILogger logger, 
            Lazy<WebPortalConfigurationStore> webConfigurationStore)
        {
            this.logger = logger;
            this.webConfigurationStore = webConfigurationStore;
        }

        /// <summary>
        /// This is an iterator, so option objects are created only as the caller enumerates.
        /// </summary>
        public IEnumerable<ConfigureCommandOption> GetOptions()
        {
            yield return new ConfigureCommandOption(
                "webCorsWhitelist=", 
                "Comma-separated whitelist of domains that are allowed to retrieve data (empty turns CORS off, * allows all).",
                value =>
                {
                    // The value is logged before it is stored, so an empty value, which the option
                    // text says turns CORS off, is still recorded.
                    logger.Information("Web CORS whitelist: {Value}", value);
                    // Stored as one raw string; unlike trustedProxies, it is not split here.
                    webConfigurationStore.Value.SetCorsWhitelist(value);
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "xFrameOptions=", 
                $"A directive to provide in the X-Frame-Options header. This setting also configures the 'frame-ancestors' directive in the Content Security Policy (CSP) to ensure consistent framing policies.",
                value =>
                {
                    logger.Information("Changing X-Frame-Options from {OldValue} to {NewValue}", webConfigurationStore.Value.GetXFrameOptions(), value);
                    // Parses case-insensitively into XFrameOption. As with any Enum.TryParse call,
                    // numeric text and comma-separated names are also accepted.
                    if (Enum.TryParse(value, true, out XFrameOption xFrameOptions))
                    {
                        webConfigurationStore.Value.SetXFrameOptions(xFrameOptions);
                    }
                    else
                    {
                        // Any value that fails to parse stops the command with a
                        // ControlledFailureException that lists the valid names; the old and
                        // rejected values have already been logged.
                        throw new ControlledFailureException($"The value '{value}' is not valid. Valid values are {Enum.GetNames(typeof(XFrameOption)).ReadableJoin("and")}.");
                    }
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "xFrameOptionAllowFrom=", 
                "(DEPRECATED) A URI to provide in the X-Frame-Options HTTP header in conjunction with the ALLOW-FROM value. "
                + "The directive allow-from URI for X-Frame-Options has been deprecated and no longer works in modern browsers. "
                + "Settings entered here will also be applied to the 'frame-ancestors' directive in the Content Security Policy (CSP) for improved security and browser compatibility.",
                value =>
                {
                    logger.Information("X-Frame-Option ALLOW-FROM: {Value}", value);
                    // Logs a deprecation warning but still stores the value.
                    logger.Warning("xFrameOptionAllowFrom has been deprecated. It no longer works in modern browsers.");
                    webConfigurationStore.Value.SetXFrameOptionAllowFrom(value);
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "hstsEnabled=", 
                "Enables or disables sending the Strict-Transport-Security (HSTS) header. Defaults to false.",
                value =>
                {
                    logger.Information("Strict-Transport-Security enabled: {Value}", value);
                    // bool.Parse accepts only 'true' or 'false', in any case; other text throws
                    // FormatException.
                    webConfigurationStore.Value.SetHttpStrictTransportSecurityEnabled(bool.Parse(value));
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "hstsMaxAge=", 
                "Sets the max-age value (in seconds) of the Strict-Transport-Security (HSTS) header. Defaults to 1 year (31556926 seconds).",
                value =>
                {
                    logger.Information("Strict-Transport-Security max-age: {Value}", value);
                    // long.Parse reads seconds, for example '31556926' for the stated one-year
                    // default; non-numeric or out-of-range text throws.
                    webConfigurationStore.Value.SetHttpStrictTransportSecurityMaxAge(long.Parse(value)); 
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "webContentSecurityPolicyEnabled=", 
                "Enables or disables sending the Content-Security-Policy header. Defaults to true.",
                value =>
                {
                    logger.Information("Content-Security-Policy enabled: {Value}", value);
                    webConfigurationStore.Value.SetContentSecurityPolicyEnabled(bool.Parse(value));
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "webReferrerPolicy=",
                "Sets the 'Referrer-Policy' response header. Defaults to 'no-referrer'.",
                value =>
                {
                    logger.Information("Referrer-Policy: {Value}", value);
                    // Stored verbatim; the header value is not validated here.
                    webConfigurationStore.Value.SetReferrerPolicy(value);
                },
                false, false, true);
            yield return new ConfigureCommandOption(
                "webServer=", 
                "Web server to use when running Octopus (" 
                + string.Join(", ", Enum.GetValues<WebServer>()) 
                + ")",
                value =>
                {
                    // The value is converted before logging, so the log shows the enum name rather
                    // than the raw input.
                    var webServer = value.ToEnum<WebServer>();
                    logger.Information("Web server: {WebServer}", webServer.ToString());
                    webConfigurationStore.Value.SetWebServer(webServer);
                },
                false, true, false);
            yield return new ConfigureCommandOption(
                "trustedProxies=",
                "Comma-separated list of IP addresses of trusted proxies",
                value =>
                {
                    logger.Information("Web trusted proxies: {Value}", value);
                    // Splits on commas only, unlike trusted redirect URLs, which also split on
                    // semicolons. Entries are not trimmed, so 'x, y' yields 'x' and ' y'.
                    webConfigurationStore.Value.SetTrustedProxies(value.Split(','));
                },
                false, false, true);
        }
    }
}
