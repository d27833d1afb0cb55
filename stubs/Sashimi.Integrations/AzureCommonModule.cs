// Plain stand-in for the Azure common cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace CalvaDor.Extensibility.Sashimi.Azure.Common;

public class AzureCommonModule : Module
{
}
