/*
 * Wires domain event publishing: the broker and every scanned handler are created per lifetime
 * scope, while API event producers live once per root scope. The two IProduceApiEvents
 * registrations are what the broker receives as its producer array.
 */
using System.Linq;
using Autofac;
using Autofac.Builder;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model;
using Octopus.Core.Modules;

namespace Octopus.Core.Infrastructure.DomainEvents;

public class DomainEventsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        
        builder
            .RegisterType<AutofacDomainEventBroker>()
            .As<IDomainEventBroker>()
            .InstancePerLifetimeScopeOnly();
        
        // Types implementing any closed IHandleDomainEvent<> are registered under all their
        // interfaces, which lets the broker resolve them as arrays per event type.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IHandleDomainEvent<>))))
            .AsSelf()
            .AsImplementedInterfaces()
            .InstancePerLifetimeScopeOnly();

        // Registered as a collection of per-type producers, presumably consumed by the type-keyed
        // producer below.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IProduceApiEventsFromDomainEventsOfType>()))
            .As<IProduceApiEventsFromDomainEventsOfType>()
            .InstancePerRootLifetimeScope();
        
        builder.RegisterType<ApiEventsFromDomainEventsOfTypeProducer>()
            .As<IProduceApiEvents>()
            .InstancePerRootLifetimeScope();

        builder.RegisterType<MapToApiEventProducer>()
            .As<IProduceApiEvents>()
            .InstancePerRootLifetimeScope();
    }
}
