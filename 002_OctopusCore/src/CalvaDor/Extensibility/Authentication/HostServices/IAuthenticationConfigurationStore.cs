namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// Reads the server's authentication settings: redirect URLs, sign-in and session lifetimes, API key
/// expiry limits and the OpenID Connect issuer (null when none is stored).
/// </summary>
public interface IAuthenticationConfigurationStore
{
    string[] GetTrustedRedirectUrls();
    bool GetIsAutoLoginEnabled();
    TimeSpan GetSessionTimeout();
    TimeSpan GetMaximumSessionDuration();
    bool GetRememberMeEnabled();
    bool GetUserApiKeysEnabled();
    int GetApiKeyDefaultExpiryDays();
    int GetApiKeyMaxExpiryDays();
    string? GetOpenIdConnectIssuerUrl();
}
