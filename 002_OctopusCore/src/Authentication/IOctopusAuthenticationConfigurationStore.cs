/*
 * Adds two reads to the authentication configuration store: whether self-service identity editing
 * is enabled, and the cookie domain.
 */
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Authentication;

public interface IOctopusAuthenticationConfigurationStore : IAuthenticationConfigurationStore
{
    bool GetIsSelfServiceIdentityEditingEnabled();

    string GetCookieDomain();
}
