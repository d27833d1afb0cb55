/*
 * Exposes authentication settings as a named configuration set backed by a writeable store handed
 * to the base class. GetConfigurationValues reads current values straight from the store for
 * display, while MapToResource and ModifyModel convert between the stored model and the API
 * resource in each direction. Both mapping directions drop blank redirect URLs and turn a null
 * list into an empty array, so neither side ends up holding null or whitespace entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Resources.AuthenticationConfig;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace CalvaDor.Configuration.Authentication;

class AuthenticationConfigurationSettingsProvider : ConfigurationSettingsProvider<
    AuthenticationConfiguration,
    AuthenticationConfigResource,
    IWriteableAuthenticationConfigurationStore>
{
    public AuthenticationConfigurationSettingsProvider(IWriteableAuthenticationConfigurationStore configurationDocumentStore) : base(configurationDocumentStore)
    {
    }

    /// <summary>
    /// The store's singleton id is used, so there is one authentication configuration document;
    /// MapToResource stamps the same id on the resource.
    /// </summary>
    public override string Id => AuthenticationConfigurationStore.SingletonId;
    public override string ConfigurationSetName => "Authentication";
    public override string Description => "General authentication configuration settings";

    /// <summary>
    /// Values are computed synchronously and wrapped in a completed ValueTask, and the token is not
    /// consulted.
    /// </summary>
    public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken cancellationToken)
    {
        // Redirect URLs are joined for display, so ["a","b"] becomes "a, b", and shown in the
        // portal summary only when at least one entry is non-blank. Timeouts are TimeSpans turned
        // into whole seconds by Convert.ToInt32, which rounds to nearest (ties to even) and throws
        // OverflowException beyond the int range.
        return ValueTask.FromResult(new List<IConfigurationValue>
        {
            new ConfigurationValue<string>("Octopus.WebPortal.TrustedRedirectUrls", string.Join(", ", ConfigurationDocumentStore.GetTrustedRedirectUrls()), ConfigurationDocumentStore.GetTrustedRedirectUrls().Any(u => !string.IsNullOrWhiteSpace(u)), "Trusted Redirect Urls"),
            new ConfigurationValue<bool>("Octopus.WebPortal.AutoLoginEnabled", ConfigurationDocumentStore.GetIsAutoLoginEnabled(), showInPortalSummary: true, "Auto login enabled"),
            new ConfigurationValue<string>("Octopus.WebPortal.CookieDomain", ConfigurationDocumentStore.GetCookieDomain(), showInPortalSummary: true, "Specific domain for issued cookies"),
            new ConfigurationValue<int>("Octopus.WebPortal.SessionTimeoutInSeconds", Convert.ToInt32(ConfigurationDocumentStore.GetSessionTimeout().TotalSeconds), showInPortalSummary: false, "Session timeout for issued cookies (seconds)"),
            new ConfigurationValue<int>("Octopus.WebPortal.MaximumSessionDurationInSeconds", Convert.ToInt32(ConfigurationDocumentStore.GetMaximumSessionDuration().TotalSeconds), showInPortalSummary: false, "Maximum session duration for issued cookies (seconds)"),
            new ConfigurationValue<bool>("Octopus.WebPortal.RememberMeEnabled", ConfigurationDocumentStore.GetRememberMeEnabled(), showInPortalSummary: false, "Allow 'Remember me' option")
        });
    }

    protected override AuthenticationConfigResource MapToResource(AuthenticationConfiguration model)
    {
        return new()
        {
            Id = AuthenticationConfigurationStore.SingletonId,
            TrustedRedirectUrls = model.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Array.Empty<string>(),
            AutoLoginEnabled = model.AutoLoginEnabled,
            IsSelfServiceIdentityEditingEnabled = model.IsSelfServiceIdentityEditingEnabled,
            CookieDomain = model.CookieDomain,
            SessionTimeoutInSeconds = model.SessionTimeoutInSeconds,
            MaximumSessionDurationInSeconds = model.MaximumSessionDurationInSeconds,
            RememberMeEnabled = model.RememberMeEnabled,
            UserApiKeysEnabled = model.UserApiKeysEnabled,
            OidcConfigurationSettings = new Octopus.Core.Resources.AuthenticationConfig.OidcConfigResource(model.OidcIssuerUrl)
        };
    }

    /// <summary>
    /// Copies each resource field onto the existing model in place; maximum session duration goes
    /// through a setter method rather than plain assignment.
    /// </summary>
    protected override void ModifyModel(AuthenticationConfigResource resource, AuthenticationConfiguration model)
    {
        model.TrustedRedirectUrls = resource.TrustedRedirectUrls?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray() ?? Array.Empty<string>();
        model.AutoLoginEnabled = resource.AutoLoginEnabled;
        model.IsSelfServiceIdentityEditingEnabled = resource.IsSelfServiceIdentityEditingEnabled;
        model.CookieDomain = resource.CookieDomain;
        model.SessionTimeoutInSeconds = resource.SessionTimeoutInSeconds;
        model.SetMaximumSessionDurationInSeconds(resource.MaximumSessionDurationInSeconds);
        model.RememberMeEnabled = resource.RememberMeEnabled;
        model.UserApiKeysEnabled = resource.UserApiKeysEnabled;
        // OidcConfigurationSettings is dereferenced directly, so the resource must carry that
        // object for the update to succeed.
        model.OidcIssuerUrl = resource.OidcConfigurationSettings.OidcIssuerUrl;
    }
}
