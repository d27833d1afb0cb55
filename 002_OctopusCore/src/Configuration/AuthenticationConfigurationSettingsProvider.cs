/*
 * Exposes the stored authentication configuration as a named configuration set.
 * GetConfigurationValues reads a flat list of summary values through the inherited
 * ConfigurationDocumentStore. MapToResource builds the outgoing API resource from the model, and
 * ModifyModel copies an incoming resource back onto a model. Both mapping directions drop null,
 * empty and whitespace redirect URLs, so a value that goes out and comes back keeps the same list.
 */
#nullable disable
using System;
using static System.Array;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Resources.AuthenticationConfig;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    internal class AuthenticationConfigurationSettingsProvider : ConfigurationSettingsProvider<AuthenticationConfiguration, AuthenticationConfigResource, IWriteableAuthenticationConfigurationStore>
    {
        public AuthenticationConfigurationSettingsProvider(IWriteableAuthenticationConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
        {
        }

        /// <summary>
        /// The id is the store's singleton id, the same id MapToResource stamps on every resource
        /// it builds, so this set always refers to that single document.
        /// </summary>
        public override string Id => AuthenticationConfigurationStore.SingletonId;

        public override string ConfigurationSetName => "Authentication";

        public override string Description => "General authentication configuration settings";

        /// <summary>
        /// The list is built eagerly and wrapped in an already completed ValueTask, and the token
        /// is ignored. Redirect URLs are joined with ", " before blanks are filtered, so ["", "x"]
        /// displays as ", x", while the summary flag is true only if at least one entry is not
        /// blank. Convert.ToInt32 rounds TotalSeconds to the nearest integer with ties to even, so
        /// 90.5 s reports 90, and it throws OverflowException past int range.
        /// </summary>
        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken _)
            => new(new List<IConfigurationValue>
            {
                new ConfigurationValue<string>(
                    "Octopus.WebPortal.TrustedRedirectUrls",
                    string.Join(", ", ConfigurationDocumentStore.GetTrustedRedirectUrls()),
                    ConfigurationDocumentStore.GetTrustedRedirectUrls().Any(u => !string.IsNullOrWhiteSpace(u)),
                    "Trusted Redirect Urls"),
                new ConfigurationValue<bool>("Octopus.WebPortal.AutoLoginEnabled", ConfigurationDocumentStore.GetIsAutoLoginEnabled(), true, "Auto login enabled"),
                new ConfigurationValue<string>("Octopus.WebPortal.CookieDomain", ConfigurationDocumentStore.GetCookieDomain(), true, "Specific domain for issued cookies"),
                new ConfigurationValue<int>("Octopus.WebPortal.SessionTimeoutInSeconds", Convert.ToInt32(ConfigurationDocumentStore.GetSessionTimeout().TotalSeconds), false, "Session timeout for issued cookies (seconds)"),
                new ConfigurationValue<int>("Octopus.WebPortal.MaximumSessionDurationInSeconds", Convert.ToInt32(ConfigurationDocumentStore.GetMaximumSessionDuration().TotalSeconds), false, "Maximum session duration for issued cookies (seconds)"),
                new ConfigurationValue<bool>("Octopus.WebPortal.RememberMeEnabled", ConfigurationDocumentStore.GetRememberMeEnabled(), false, "Allow 'Remember me' option")
            });

        /// <summary>
        /// A null URL array maps to an empty array rather than null, and the OIDC issuer URL is
        /// wrapped in a new nested OidcConfigResource.
        /// </summary>
        protected override AuthenticationConfigResource MapToResource(AuthenticationConfiguration model)
            => new(id: AuthenticationConfigurationStore.SingletonId)
            {
                TrustedRedirectUrls = model.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Empty<string>(),
                AutoLoginEnabled = model.AutoLoginEnabled,
                IsSelfServiceIdentityEditingEnabled = model.IsSelfServiceIdentityEditingEnabled,
                CookieDomain = model.CookieDomain,
                SessionTimeoutInSeconds = model.SessionTimeoutInSeconds,
                MaximumSessionDurationInSeconds = model.MaximumSessionDurationInSeconds,
                RememberMeEnabled = model.RememberMeEnabled,
                UserApiKeysEnabled = model.UserApiKeysEnabled,
                ApiKeyDefaultExpiryDays = model.ApiKeyDefaultExpiryDays,
                ApiKeyMaxExpiryDays = model.ApiKeyMaxExpiryDays,
                OidcConfigurationSettings = new OidcConfigResource(model.OidcIssuerUrl)
            };

        protected override void ModifyModel(AuthenticationConfigResource resource, AuthenticationConfiguration model)
        {
            // The same filter as MapToResource, applied to incoming data: a null array becomes
            // empty and blank entries are removed.
            model.TrustedRedirectUrls = resource.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Empty<string>();
            model.AutoLoginEnabled = resource.AutoLoginEnabled;
            model.IsSelfServiceIdentityEditingEnabled = resource.IsSelfServiceIdentityEditingEnabled;
            model.CookieDomain = resource.CookieDomain;
            model.SessionTimeoutInSeconds = resource.SessionTimeoutInSeconds;
            // This value goes through a model method rather than plain assignment, so any rule
            // that method applies runs on every update.
            model.SetMaximumSessionDurationInSeconds(resource.MaximumSessionDurationInSeconds);
            model.RememberMeEnabled = resource.RememberMeEnabled;
            model.UserApiKeysEnabled = resource.UserApiKeysEnabled;

            // Expiry changes only when both day values are present. If either is null, the model's
            // existing expiry settings stay as they were, and the two values are always passed
            // together as a pair.
            if (resource is { ApiKeyDefaultExpiryDays: not null, ApiKeyMaxExpiryDays: not null })
                model.ChangeApiKeyExpiry(resource.ApiKeyDefaultExpiryDays.Value, resource.ApiKeyMaxExpiryDays.Value);

            // The nested OIDC settings object is read without a null check, so an incoming
            // resource must carry it.
            model.OidcIssuerUrl = resource.OidcConfigurationSettings.OidcIssuerUrl;
        }
    }
}
