// Stand-in for the Azure AD sign-in extension (a sign-in service, which is not rebuilt): a plain Autofac module that registers
// only the settings store the server's SCIM handlers read, so the server runs without the extension.
using Autofac;
using CalvaDor.Extensibility.Authentication.AzureAD.Configuration;

namespace CalvaDor.Extensibility.Authentication.AzureAD;

/// <summary>Registers the provider's settings store.</summary>
public class AzureADExtension : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<AzureADConfigurationStore>().As<IAzureADConfigurationStore>().InstancePerDependency();
    }
}

/// <summary>
/// Without the extension no provider settings are stored, so SCIM provisioning is off for this provider.
/// </summary>
public class AzureADConfigurationStore : IAzureADConfigurationStore
{
    public bool GetScimEnabled() => false;
}
