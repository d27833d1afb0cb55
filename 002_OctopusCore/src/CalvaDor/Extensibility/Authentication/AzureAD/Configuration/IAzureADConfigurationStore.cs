namespace CalvaDor.Extensibility.Authentication.AzureAD.Configuration;

/// <summary>
/// The Entra ID (Azure AD) authentication provider's stored settings, as far as the server's own
/// code reads them: whether SCIM provisioning is switched on for this provider.
/// </summary>
public interface IAzureADConfigurationStore
{
    bool GetScimEnabled();
}
