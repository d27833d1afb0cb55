/*
 * Registers the auditing services with the Autofac container and sets how long each instance
 * lives. The event stores, diff generator and event contributors get one instance per lifetime
 * scope. The document change auditor gets Autofac's default of a new instance per resolve. The
 * audit streamer is a single instance held by the root scope. Event contributors are registered in
 * layers: an open generic default, then every scanned concrete contributor, then an explicit team
 * contributor that covers both team types.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Auditing.AuditStream;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Events.Contributors;
using Octopus.Core.Modules;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Serialization.Json;

namespace Octopus.Core.Auditing
{
    public class AuditingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<RawEventStore>().As<IRawEventStore>().InstancePerLifetimeScope();
            builder.RegisterType<EventStore>().As<IEventStore>().InstancePerLifetimeScopeOnly();

            builder.RegisterType<DocumentDiffGenerator>()
                   .As<IDocumentDiffGenerator>()
                   .InstancePerLifetimeScope();

            builder.RegisterType<DocumentChangeAuditor>()
                   .As<IDocumentChangeAuditor>();
                    
            // Open generic fallback, so an event contributor can be resolved for any document and
            // key pair that has no concrete contributor registered below.
            builder.RegisterGeneric(typeof(DefaultEventContributor<,>))
                   .As(typeof(IContributeEvent<,>))
                   .InstancePerLifetimeScope();

            // The default contributor is left out of the scan because it is already registered
            // above as an open generic. Every other concrete type that closes IContributeEvent<,>
            // is registered under all the interfaces it implements.
            builder
                .RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes
                    .Where(t => t != typeof(DefaultEventContributor<,>))
                    .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IContributeEvent<,>))).ToArray())
                .AsImplementedInterfaces()
                .InstancePerLifetimeScope();

            builder.RegisterType<TeamEventContributor>()
                .As<IContributeEvent<Model.Users.ConfigurableTeam, string>>()
                .As<IContributeEvent<Model.Users.EveryoneTeam, string>>()
                .InstancePerLifetimeScope();

            // One streamer for the whole container, shared by every child scope.
            builder.RegisterType<AuditStreamer>().As<IAuditStreamer>().InstancePerRootLifetimeScope();
        }
    }
}
