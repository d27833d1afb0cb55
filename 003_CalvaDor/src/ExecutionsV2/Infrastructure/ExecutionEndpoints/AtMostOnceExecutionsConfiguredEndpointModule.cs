/*
 * Registers the at-most-once endpoint with Autofac both as itself and as IConfiguredEndpoint,
 * sharing one instance per root lifetime scope.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class AtMostOnceExecutionsConfiguredEndpointModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<AtMostOnceExecutionsConfiguredEndpoint>()
                .AsSelf().As<IConfiguredEndpoint>()
                .InstancePerRootLifetimeScope();
        }
    }
}
