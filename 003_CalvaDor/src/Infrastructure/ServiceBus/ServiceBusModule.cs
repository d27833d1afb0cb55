/*
 * Registers command routing configuration once per root scope and the generic saga repository.
 */
using Autofac;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;
using CalvaDor.Sagas;

namespace CalvaDor.Infrastructure.ServiceBus
{
    public class ServiceBusModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CommandRoutingConfigurator>()
                .As<ICommandRoutingConfigurator>()
                .InstancePerRootLifetimeScope();

            // An open generic registration, so SagaRepository<T> for any T is built on demand, one
            // per lifetime scope, under each interface it implements.
            builder.RegisterGeneric(typeof(SagaRepository<>)).AsImplementedInterfaces().InstancePerLifetimeScope();
        }
    }
}
