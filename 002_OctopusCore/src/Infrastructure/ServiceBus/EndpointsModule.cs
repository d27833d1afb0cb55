/*
 * Autofac module that registers the data bus services, the endpoint initializer and the concurrent
 * handler metric. For each one it chooses whether a single instance serves the whole container or
 * each lifetime scope gets its own.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus.DataBus;
namespace Octopus.Core.Infrastructure.ServiceBus
{
    public class EndpointsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Data Bus
            builder.Register(_ => new ServiceBusIsActive(false))
                .AsSelf()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<FileSystemDataBusStoreFactory>()
                .As<IFileSystemDataBusStoreFactory>()
                .InstancePerLifetimeScope(); //one instance per unit of work
            builder.RegisterType<AzureFilesDataStoreProvider>().As<IAzureFilesDataStoreProvider>()
                .InstancePerRootLifetimeScope(); //one instance per server node
            builder.RegisterType<OctopusDataBus>().InstancePerLifetimeScope(); //one instance per unit of work
            builder.RegisterType<DataBus.DataBusKeyGenerator>().InstancePerLifetimeScope();

            builder.RegisterType<EndpointInitializer>()
                .As<IEndpointInitializer>()
                .InstancePerRootLifetimeScope();

            // Because this is registered at the root scope, every nested scope shares one metric
            // instance.
            builder.RegisterType<ConcurrentMessageHandlerMetric>()
                .AsSelf()
                .InstancePerRootLifetimeScope();
        }
    }
}
