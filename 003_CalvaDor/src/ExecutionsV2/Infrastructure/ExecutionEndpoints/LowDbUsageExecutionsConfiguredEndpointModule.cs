/*
 * Autofac module that registers LowDbUsageExecutionsConfiguredEndpoint as one instance per root
 * lifetime scope, resolvable both as IConfiguredEndpoint and as its concrete type.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class LowDbUsageExecutionsConfiguredEndpointModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<LowDbUsageExecutionsConfiguredEndpoint>()
                   .As<IConfiguredEndpoint>()
                   .AsSelf()
                   .InstancePerRootLifetimeScope();
        }
    }
}
