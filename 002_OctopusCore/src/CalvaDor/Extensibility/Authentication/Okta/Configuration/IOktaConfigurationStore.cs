namespace CalvaDor.Extensibility.Authentication.Okta.Configuration;

/// <summary>
/// The Okta authentication provider's stored settings, as far as the server's own code reads them:
/// whether SCIM provisioning is switched on for this provider.
/// </summary>
public interface IOktaConfigurationStore
{
    bool GetScimEnabled();
}
