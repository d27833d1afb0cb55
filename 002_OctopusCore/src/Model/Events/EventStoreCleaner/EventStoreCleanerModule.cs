/*
 * Registers the cleaner with Autofac as itself and as its interface, one shared instance per root
 * scope.
 */
using Autofac;

namespace Octopus.Core.Model.Events.EventStoreCleaner;

public class EventStoreCleanerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<EventStoreCleaner>().AsSelf().As<IEventStoreCleaner>().InstancePerRootLifetimeScope();
    }
}
