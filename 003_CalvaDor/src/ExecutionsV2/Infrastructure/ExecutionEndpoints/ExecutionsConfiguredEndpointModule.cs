/*
 * Autofac module that registers the executions endpoint and its supporting services. The endpoint,
 * the service-mode register and the endpoint selector get one instance per root lifetime scope.
 * The aggregate repository gets one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.DomainInfrastructure;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints
{
    public class ExecutionsConfiguredEndpointModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The endpoint can be resolved both as its concrete type and as IConfiguredEndpoint,
            // and both return the same root-scoped instance.
            builder.RegisterType<ExecutionsConfiguredEndpoint>()
                   .AsSelf()
                   .As<IConfiguredEndpoint>()
                   .InstancePerRootLifetimeScope();

            // Per lifetime scope, so each nested scope has its own repository instance.
            builder.RegisterType<EfAggregateRepository>()
                   .As<IAggregateRepository>()
                   .InstancePerLifetimeScope();
            
            builder.RegisterType<NsbEndpointServiceModeRegister>()
                   .As<INsbEndpointServiceModeRegister>()
                   .InstancePerRootLifetimeScope();

            // Built with a lambda instead of RegisterType, so the selector is created directly
            // with its parameterless constructor.
            builder.Register(_ => new NsbEndpointSelector())
                   .As<INsbEndpointSelector>()
                   .InstancePerRootLifetimeScope();
        }
    }
}
