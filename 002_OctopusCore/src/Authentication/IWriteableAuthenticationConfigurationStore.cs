using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Authentication;

/// <summary>
/// Writable authentication settings; each setter persists a single configuration value.
/// </summary>
public interface IWriteableAuthenticationConfigurationStore : IConfigurationDocumentStore<AuthenticationConfiguration>,
    IOctopusAuthenticationConfigurationStore,
    IAuthenticationConfigurationStore
{
    /// <summary>
    /// Sets the trusted redirect URLs after an external authentication has occurred, when providing a <c>redirectTo</c>
    /// query parameter.
    /// Note that a wildcard, with a max of one wildcard, should be allowed, so that a redirect url could be
    /// set to <code>https://*.myorganization.com/*</code>
    /// </summary>
    /// <param name="trustedRedirectUrls">The URLs to be trusted.</param>
    public void SetTrustedRedirectUrls(string[] trustedRedirectUrls);

    /// <summary>
    /// Turns automatic sign-in on or off.
    /// </summary>
    public void SetIsAutoLoginEnabled(bool isAutoLoginEnabled);

    public void SetIsSelfServiceIdentityEditingEnabled(bool isEnabled);

    /// <summary>
    /// The cookie domain set here is the one returned by GetCookieDomain.
    /// </summary>
    public void SetCookieDomain(string cookieDomain);

    /// <summary>
    /// The session timeout is separate from the maximum session duration set below.
    /// </summary>
    public void SetSessionTimeout(TimeSpan timeout);

    public void SetMaximumSessionDuration(TimeSpan timeout);

    public void SetRememberMeEnabled(bool isEnabled);

    public void SetUserApiKeysEnabled(bool isEnabled);

    /// <summary>
    /// Sets the issuer URL used for OpenID Connect.
    /// </summary>
    public void SetOpenIdConnectIssuerUrl(string openIdConnectIssuerUrl);


}
