namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// A sign-in provider that can take users and groups pushed to it over SCIM.
/// </summary>
public interface IAuthenticationProviderWithScimSupport : IAuthenticationProvider
{
    bool GetScimEnabled();
}
