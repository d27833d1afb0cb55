/*
 * Registers the mediator, its extensions, a blob repository and every scanned handler type with
 * Autofac. The handler registration is what lets the mediator's Resolve calls find closed handler
 * interfaces and handler arrays.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.Mediator.Extensions;
using Octopus.Core.Modules;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Infrastructure.Mediator
{
    public class MediatorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The siphoning extension gets one instance per lifetime scope. The two validation
            // extensions are shared from the root scope. Autofac resolves a collection in
            // registration order, so the siphoning extension comes ahead of the validators in the
            // mediator's array.
            builder.RegisterType<MessageBusSiphoningExtension>()
                .As<IMediatorExtension>()
                .InstancePerLifetimeScope();

            builder.RegisterType<FluentValidationsExtension>().As<IMediatorExtension>().InstancePerRootLifetimeScope();
            builder.RegisterType<SystemComponentModelValidationExtension>().As<IMediatorExtension>().InstancePerRootLifetimeScope();

            builder.RegisterType<AutofacMediator>().As<IMediator>()
                .InstancePerLifetimeScopeOnly()
                .MustNotBeResolvedFromNamedScope(MatchingScopeLifetimeTags.OctopusTaskScope);

            builder.RegisterType<Blobs.TemporaryFileBlobRepository>().As<Blobs.IBlobRepository>().InstancePerRootLifetimeScope();

            // Each matching type is exposed under all of its interfaces and also as itself. When
            // several types implement the same closed single-handler interface, Autofac gives the
            // last registration to a single Resolve call.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.GetInterfaces().Any(i =>
                    i.IsGenericType && (i.GetGenericTypeDefinition() == typeof(IHandleCommand<,>) ||
                                        i.GetGenericTypeDefinition() == typeof(IHandleRequest<,>) ||
                                        i.GetGenericTypeDefinition() == typeof(IHandleBroadcastRequest<,>) ||
                                        i.GetGenericTypeDefinition() == typeof(IHandleEvent<>)))))
                .AsImplementedInterfaces()
                .AsSelf()
                .InstancePerLifetimeScopeOnly();
        }
    }
}
