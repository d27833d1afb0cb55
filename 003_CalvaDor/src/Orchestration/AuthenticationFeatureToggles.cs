/*
 * Reads the directory-services and LDAP feature toggles from environment variables, each passing
 * true as its default value.
 */
using Octopus.Core.Properties;

namespace CalvaDor.Orchestration;

public static class AuthenticationFeatureToggles
{
    public static bool IsDirectoryServicesEnabled() => EnvironmentVariables.TryGetOrDefault("OCTOPUS__FeatureToggles__DirectoryServicesEnabled", true);
    public static bool IsLdapEnabled() => EnvironmentVariables.TryGetOrDefault("OCTOPUS__FeatureToggles__LdapEnabled", true);
}
