// Plain stand-in for the Azure Service Fabric cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace CalvaDor.Extensibility.Sashimi.AzureServiceFabric;

public class AzureServiceFabricModule : Module
{
}
