// Plain stand-in for the Azure App Service cloud-integration plug-in module (the host loads the real one; it cannot be read from this program): registers nothing.
using Autofac;

namespace CalvaDor.Extensibility.Sashimi.AzureAppService;

public class AzureAppServiceModule : Module
{
}
