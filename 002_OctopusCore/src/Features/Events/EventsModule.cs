/*
 * Autofac module that registers the events query, event retention, its store and the export file
 * type with the container.
 */
using Autofac;
using Octopus.Core.EventRetention;

namespace Octopus.Core.Features.Events
{
    public class EventsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<EventsQuery>().As<IEventsQuery>().InstancePerLifetimeScope();

            // Fully qualified because, inside this namespace, the simple name EventRetention binds
            // to the Octopus.Core.EventRetention namespace rather than to the class.
            builder.RegisterType<Octopus.Core.EventRetention.EventRetention>()
                .As<IEventRetention>()
                .InstancePerLifetimeScope();
            builder.RegisterType<EventRetentionStore>()
                .As<IEventRetentionStore>()
                .InstancePerLifetimeScope();
            builder.RegisterType<EventExportFile>().AsSelf(); 
        }
    }
}
