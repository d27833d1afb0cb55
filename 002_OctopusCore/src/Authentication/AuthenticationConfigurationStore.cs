/*
 * Keeps authentication settings in one configuration document and exposes typed getters and
 * setters, each reading or updating a single document property through the base class's
 * GetProperty and SetProperty. Most accessors pass values straight through. A few convert values:
 * session durations are stored as whole seconds and returned as TimeSpan, a missing redirect list
 * comes back as an empty array, and an empty issuer URL comes back as null. SetCookieDomain
 * rejects values written as URLs before storing them.
 */
using System;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Shared;

namespace Octopus.Core.Authentication
{
    public class AuthenticationConfigurationStore :
        ConfigurationDocumentStore<AuthenticationConfiguration>,
        IWriteableAuthenticationConfigurationStore
    {
        /// <summary>
        /// Id returns this value, so every instance of the store reads and writes the same
        /// document.
        /// </summary>
        public static string SingletonId = "authentication";

        public AuthenticationConfigurationStore(IConfigurationStore configurationStore)
            : base(configurationStore)
        {
        }

        public override string Id => SingletonId;

        public string[] GetTrustedRedirectUrls()
        {
            // A stored null list is returned as an empty array, so callers can enumerate the
            // result without a null check.
            return GetProperty(doc => doc.TrustedRedirectUrls) ?? [];
        }

        public void SetTrustedRedirectUrls(string[] whitelist)
        {
            SetProperty(doc => doc.TrustedRedirectUrls = whitelist);
        }

        public bool GetIsAutoLoginEnabled()
        {
            return GetProperty(doc => doc.AutoLoginEnabled);
        }

        public void SetIsAutoLoginEnabled(bool isAutoLoginEnabled)
        {
            SetProperty(doc => doc.AutoLoginEnabled = isAutoLoginEnabled);
        }

        public bool GetIsSelfServiceIdentityEditingEnabled()
        {
            return GetProperty(doc => doc.IsSelfServiceIdentityEditingEnabled);
        }

        public void SetIsSelfServiceIdentityEditingEnabled(bool isEnabled)
        {
            SetProperty(doc => doc.IsSelfServiceIdentityEditingEnabled = isEnabled);
        }

        public string GetCookieDomain()
        {
            return GetProperty(doc => doc.CookieDomain);
        }

        public void SetCookieDomain(string cookieDomain)
        {
            if (!string.IsNullOrWhiteSpace(cookieDomain) && cookieDomain.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                throw new ControlledFailureException("When setting the specific domain to be used for issued cookies, only specify the domain name, not a Url.");
            SetProperty(doc => doc.CookieDomain = cookieDomain);
        }

        public void SetSessionTimeout(TimeSpan timeout)
        {
            // Convert.ToInt32 rounds the double to the nearest integer, with halves going to the
            // even value, and throws OverflowException beyond the int range. For example, 20
            // minutes is stored as 1200, and 2.5 seconds is stored as 2.
            SetProperty(doc => doc.SessionTimeoutInSeconds = Convert.ToInt32(timeout.TotalSeconds));
        }

        public void SetMaximumSessionDuration(TimeSpan timeout)
        {
            // Unlike the other setters, this one goes through a document method instead of
            // assigning the property directly.
            SetProperty(doc => doc.SetMaximumSessionDurationInSeconds(Convert.ToInt32(timeout.TotalSeconds)));
        }

        public void SetRememberMeEnabled(bool isEnabled)
        {
            SetProperty(doc => doc.RememberMeEnabled = isEnabled);
        }

        public void SetUserApiKeysEnabled(bool isEnabled)
        {
            SetProperty(doc => doc.UserApiKeysEnabled = isEnabled);
        }

        public TimeSpan GetSessionTimeout()
        {
            // This reverses SetSessionTimeout, so a stored 1200 comes back as 20 minutes.
            return TimeSpan.FromSeconds(GetProperty(doc => doc.SessionTimeoutInSeconds));
        }

        public TimeSpan GetMaximumSessionDuration()
        {
            return TimeSpan.FromSeconds(GetProperty(doc => doc.MaximumSessionDurationInSeconds));
        }
        
        public bool GetRememberMeEnabled()
        {
            return GetProperty(doc => doc.RememberMeEnabled);
        }

        public bool GetUserApiKeysEnabled()
        {
            return GetProperty(doc => doc.UserApiKeysEnabled);
        }

        public int GetApiKeyDefaultExpiryDays()
        {
            return GetProperty(doc => doc.ApiKeyDefaultExpiryDays);
        }

        public int GetApiKeyMaxExpiryDays()
        {
            return GetProperty(doc => doc.ApiKeyMaxExpiryDays);
        }

        public string? GetOpenIdConnectIssuerUrl()
        {
            // Collapsing an empty string to null means callers only need a null test;
            // OidcTokenConfiguration.Issuer relies on this to fall back to the server URL.
            return GetProperty(doc => string.IsNullOrEmpty(doc.OidcIssuerUrl) ? null : doc.OidcIssuerUrl);
        }

        public void SetOpenIdConnectIssuerUrl(string openIdConnectIssuerUrl)
        {
            SetProperty(doc => doc.OidcIssuerUrl = openIdConnectIssuerUrl);
        }
    }
}
