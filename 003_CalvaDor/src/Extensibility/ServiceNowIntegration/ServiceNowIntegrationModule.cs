// Stand-in for the ServiceNow integration (an outside service, which is not rebuilt): a plain Autofac module that registers nothing, so the server runs without it.
using Autofac;

namespace CalvaDor.Extensibility.ServiceNowIntegration;

/// <summary>Registers nothing.</summary>
public class ServiceNowIntegrationModule : Module
{
}
