/*
 * Wires the core service bus into Autofac. ICoreServiceBus resolves to the facade, which wraps a
 * scoped CoreServiceBus and checks whether the bus is active. The endpoint (also exposed as
 * IConfiguredEndpoint) and the core message session each live once per root scope.
 */
using Autofac;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;

namespace Octopus.Core.ExecutionsV2.Infrastructure
{
    public class CoreConfiguredEndpointModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<CoreServiceBusFacade>().As<ICoreServiceBus>().InstancePerLifetimeScope();
            builder.RegisterType<CoreConfiguredEndpoint>().AsSelf().As<IConfiguredEndpoint>().InstancePerRootLifetimeScope();
            builder.RegisterType<CoreMessageSession>().As<ICoreMessageSession>().InstancePerRootLifetimeScope();
            builder.RegisterType<CoreServiceBus>().AsSelf().InstancePerLifetimeScope();
        }
    }
}
