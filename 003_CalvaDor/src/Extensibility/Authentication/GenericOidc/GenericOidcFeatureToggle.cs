// Stand-in for the generic OIDC sign-in extension's feature toggle (a sign-in service, which is not rebuilt): read like the other authentication toggles.
using Octopus.Core.Properties;

namespace CalvaDor.Extensibility.Authentication.GenericOidc;

/// <summary>
/// Off when the variable is unset or unreadable, so the stand-in extension is added only on request.
/// </summary>
public class GenericOidcFeatureToggle
{
    public bool IsEnabled => EnvironmentVariables.TryGetOrDefault("OCTOPUS__FeatureToggles__GenericOidcEnabled", false);
}
