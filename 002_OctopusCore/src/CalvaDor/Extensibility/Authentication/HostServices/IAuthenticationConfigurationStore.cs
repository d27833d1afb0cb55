namespace CalvaDor.Extensibility.Authentication.HostServices;

/// <summary>
/// Reads the server's sign-in settings: trusted redirect URLs, automatic sign-in, session
/// lengths, remember-me, user API keys and their expiry, and the OpenID Connect issuer URL.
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

    /// <summary>The issuer URL set for OpenID Connect, or null when none is set.</summary>
    string? GetOpenIdConnectIssuerUrl();
}
