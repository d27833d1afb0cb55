// Plain stand-in for the Azure cloud service cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace CalvaDor.Extensibility.Sashimi.AzureCloudService;

public class AzureCloudServiceModule : Module
{
}
