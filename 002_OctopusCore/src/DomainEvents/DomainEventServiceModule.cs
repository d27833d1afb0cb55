/*
 * Autofac module that registers DomainEventService as IDomainEventService, with one instance
 * shared within each lifetime scope.
 */
using Autofac;
using Module = Autofac.Module;

namespace Octopus.Core.DomainEvents
{
    public class DomainEventServiceModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<DomainEventService>().As<IDomainEventService>().InstancePerLifetimeScope();
        }
    }
}
