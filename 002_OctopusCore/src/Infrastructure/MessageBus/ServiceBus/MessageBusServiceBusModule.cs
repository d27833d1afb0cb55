/*
 * Autofac module that registers the message-bus endpoint, its publisher and its metric producer
 * interface.
 */
using Autofac;
using NServiceBus.Extensibility;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Infrastructure.MessageBus.ServiceBus;

public class MessageBusServiceBusModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        // One endpoint per root lifetime scope, resolvable both as IConfiguredEndpoint and as its
        // concrete type.
        builder.RegisterType<MessageBusConfiguredEndpoint>().As<IConfiguredEndpoint>().AsSelf().InstancePerRootLifetimeScope();
        // Each lifetime scope gets its own publisher instance.
        builder.RegisterType<MessageBusServiceBus>().As<IMessageBusServiceBus>().InstancePerLifetimeScope();

        // Forwards the interface to whatever MessageBusEndpointMetricProducer registration
        // resolves, and caches it once per root scope.
        builder.Register(c => c.Resolve<MessageBusEndpointMetricProducer>())
               .As<IMessageBusEndpointMetricProducer>()
               .InstancePerRootLifetimeScope();
    }
}
