/*
 * Contributes authentication settings to the configure command as named options. Each option has a
 * handler that logs the incoming value and then writes it to the writeable authentication
 * configuration store. The store is held as a Lazy, so it is resolved only when a handler actually
 * runs, not when options are listed. The last six handlers read the old value first, so the log
 * shows both old and new. Boolean and numeric text is parsed inside the handlers, so bad input
 * throws after the log line has been written.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Authentication;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Serilog;

namespace CalvaDor.Web.Configuration
{
    public class AuthenticationCommands : IContributeToConfigureCommand
    {
        readonly ILogger logger;
        /// <summary>
        /// Held as a Lazy so that enumerating the options never builds the store.
        /// </summary>
        readonly Lazy<IWriteableAuthenticationConfigurationStore> authenticationConfigurationStore;

        public AuthenticationCommands(
            ILogger logger,
            Lazy<IWriteableAuthenticationConfigurationStore> authenticationConfigurationStore)
        {
            this.logger = logger;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
        }

        /// <summary>
        /// This is an iterator, so options are built only as the caller enumerates. The last five
        /// options pass three extra flags (true, false, false) that the first four omit.
        /// </summary>
        public IEnumerable<ConfigureCommandOption> GetOptions()
        {
            yield return new ConfigureCommandOption(
                "webTrustedRedirectUrls=",
                "Comma-seperated list of URLs that are trusted for redirection",
                value =>
                {
                    logger.Information("Web trusted redirect Urls: {Value}", value);
                    // Splits on both commas and semicolons, keeps empty entries and does no
                    // trimming, so 'a, b;' gives 'a', ' b' and an empty string.
                    authenticationConfigurationStore.Value.SetTrustedRedirectUrls(value.Split(',', ';'));
                });
            yield return new ConfigureCommandOption(
                "autoLoginEnabled=",
                "Enable/disable automatic user login.",
                value =>
                {
                    logger.Information("AutoLoginEnabled: {Value}", value);
                    // bool.Parse accepts 'true' or 'false' in any case; any other text throws
                    // FormatException.
                    authenticationConfigurationStore.Value.SetIsAutoLoginEnabled(bool.Parse(value));
                });
            yield return new ConfigureCommandOption(
                "selfServiceLoginEditingEnabled=",
                "Enable/disable whether users can edit their own logins.",
                value =>
                {
                    logger.Information("IsSelfServiceIdentityEditingEnabled: {Value}", value);
                    authenticationConfigurationStore.Value.SetIsSelfServiceIdentityEditingEnabled(bool.Parse(value));
                });
            yield return new ConfigureCommandOption(
                "cookieDomain=",
                "Set a specific domain for issued cookies.",
                value =>
                {
                    // Reads the current domain before overwriting it, so the log records both
                    // values.
                    logger.Information("Changing CookieDomain from {OldValue} to {NewValue}", authenticationConfigurationStore.Value.GetCookieDomain(), value);
                    authenticationConfigurationStore.Value.SetCookieDomain(value);
                });
            yield return new ConfigureCommandOption(
                "sessionTimeout=",
                "Set a specific session timeout for issued cookies in seconds.",
                value =>
                {
                    // Convert.ToInt32 rounds the old value to whole seconds for the log, so 90.6
                    // seconds logs as 91.
                    logger.Information("Changing SessionTimeoutInSeconds from {OldValue} to {NewValue}", Convert.ToInt32(authenticationConfigurationStore.Value.GetSessionTimeout().TotalSeconds), value);
                    // int.Parse reads whole seconds, so '3600' becomes one hour. Non-numeric text
                    // throws FormatException, and values beyond the int range throw
                    // OverflowException.
                    authenticationConfigurationStore.Value.SetSessionTimeout(TimeSpan.FromSeconds(int.Parse(value)));
                }, true, false, false);
            yield return new ConfigureCommandOption(
                "maximumSessionDuration=",
                "Set a specific maximum session duration for issued cookies in seconds. When 'Remember me' option is used when authenticating, this duration will be used as the timeout",
                value =>
                {
                    logger.Information("Changing MaximumSessionDurationInSeconds from {OldValue} to {NewValue}", Convert.ToInt32(authenticationConfigurationStore.Value.GetMaximumSessionDuration().TotalSeconds), value);
                    // Uses the same whole-seconds parsing as sessionTimeout.
                    authenticationConfigurationStore.Value.SetMaximumSessionDuration(TimeSpan.FromSeconds(int.Parse(value)));
                }, true, false, false);
            yield return new ConfigureCommandOption(
                "rememberMeEnabled=",
                "Enable/disable whether users can use the 'Remember me' option when authenticating",
                value =>
                {
                    logger.Information("Changing RememberMeEnabled from {OldValue} to {NewValue}", authenticationConfigurationStore.Value.GetRememberMeEnabled(), value);
                    // Same bool.Parse rules as autoLoginEnabled.
                    authenticationConfigurationStore.Value.SetRememberMeEnabled(bool.Parse(value));
                }, true, false, false);
            yield return new ConfigureCommandOption(
                "userApiKeysEnabled=",
                "Enable/disable whether non-service account users can create API keys for authentication.",
                value =>
                {
                    logger.Information("Changing UserApiKeysEnabled from {OldValue} to {NewValue}", authenticationConfigurationStore.Value.GetUserApiKeysEnabled(), value);
                    authenticationConfigurationStore.Value.SetUserApiKeysEnabled(bool.Parse(value));
                }, true, false, false);
            yield return new("oidcIssuerUrl=", "If set, overrides the default issuer URL on OIDC tokens.", value =>
            {
                logger.Information("Changing OidcIssuerUrl from {OldValue} to {NewValue}", authenticationConfigurationStore.Value.GetOpenIdConnectIssuerUrl(), value);
                // The URL is stored as given, with no format check here.
                authenticationConfigurationStore.Value.SetOpenIdConnectIssuerUrl(value);
            }, true, false, false);
        }
    }
}
