// Stand-in for the Okta sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers
// only the settings store the server's SCIM handlers read, so the server runs without the extension.
using Autofac;
using CalvaDor.Extensibility.Authentication.Okta.Configuration;

namespace CalvaDor.Extensibility.Authentication.Okta;

/// <summary>Registers the provider's settings store.</summary>
public class OktaExtension : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<OktaConfigurationStore>().As<IOktaConfigurationStore>().InstancePerDependency();
    }
}

/// <summary>
/// Without the extension no provider settings are stored, so SCIM provisioning is off for this provider.
/// </summary>
public class OktaConfigurationStore : IOktaConfigurationStore
{
    public bool GetScimEnabled() => false;
}
