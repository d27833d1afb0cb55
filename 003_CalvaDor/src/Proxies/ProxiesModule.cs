/*
 * Registers the proxy services with Autofac: a new ClientBroker for each resolution of each
 * contract type, and one CertificateLookupCache per lifetime scope.
 */
using Autofac;

namespace CalvaDor.Proxies
{
    public class ProxiesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<WebClientWithTimeout>().As<IWebClient>();
            builder.RegisterGeneric(typeof(ClientBroker<>)).As(typeof(IClientBroker<>)).InstancePerDependency();
            builder.RegisterType<CertificateLookupCache>().InstancePerLifetimeScope();
        }
    }
}
