/*
 * Autofac module that wires the SQL-backed message bus. It registers a root-scoped event cache and
 * metric producer, an observer picked by whether Service Broker is enabled, the SQL transport, and
 * the bus itself, built with middleware, handlers from Octopus assemblies and a scope opened per
 * message. Two per-lifetime-scope decorators stack over that bus: the transactional decorator
 * wraps the bus, the correlation-ID decorator wraps that, and the outer one is what IMessageBus
 * resolves to. Handler and middleware types come from scanning non-abstract Octopus types.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Core;
using NodaTime;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.MessageBus;
using Octopus.Core.Infrastructure.MessageBus.Middleware;
using Octopus.Core.Infrastructure.MessageBus.Transports;
using Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Model.Users;
using Octopus.Core.Modules;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using static Octopus.Core.Threading.Barrier;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace CalvaDor.Infrastructure.MessageBus
{
    public class MessageBusModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Both collections are captured here and used later inside the bus factory delegate
            // and the scanning registrations.
            var assembliesToScan = AppDomainScanner.OctopusAssemblies;
            var types = AppDomainScanner.NonAbstractOctopusTypes;

            // Also exposed as a hosted service, and root-scoped so the host and every consumer
            // share one cache. The numbers are passed straight to the cache constructor.
            builder.Register(c => new MessageBusEventCache(1_000, Duration.FromSeconds(30), c.Resolve<IClock>(), c.Resolve<ILogger>()))
                .AsSelf()
                .As<IMessageBusEventCache>()
                .As<Core.Infrastructure.Hosting.IOctopusHostedService>()
                .InstancePerRootLifetimeScope();

            // The interface resolves through the concrete MessageBusMetricProducer, the same type
            // the bus builder resolves below, and the result is cached per root scope.
            builder.Register(c => c.Resolve<MessageBusMetricProducer>())
                .As<IMessageBusMetricProducer>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<NewEventsMightExist>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<NewEventsAreKnownToExist>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<QueryNotificationObserver>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<SimpleTimerObserver>().AsSelf().InstancePerRootLifetimeScope();

            // The Service Broker check runs when IObserver is first resolved from the root scope,
            // and the observer chosen then is reused afterwards.
            builder.Register<IObserver>(c =>
                {
                    var serviceBrokerStatusChecker = c.Resolve<IServiceBrokerStatusChecker>();
                    if (serviceBrokerStatusChecker.IsServiceBrokerEnabled())
                    {
                        return c.Resolve<QueryNotificationObserver>();
                    }

                    // for Octopus servers installed to regional Azure SQL Database with limited permissions
                    // or when service broker is disabled on SQL Server, fallback on the SimpleTimerObserver
                    // which emits events without knowing about DB mutations
                    Log.Warning("Service Broker is not enabled on the database. Timer-based message bus pull will be used, with 1 second poll interval. This will cause higher latency for message handling.");
                    // NamedParameter supplies the pollInterval constructor argument for this
                    // resolve only; since SimpleTimerObserver is root-scoped, the first resolve
                    // fixes its interval.
                    return c.Resolve<SimpleTimerObserver>(new NamedParameter("pollInterval", TimeSpan.FromSeconds(1)));
                })
                .As<IObserver>()
                .InstancePerRootLifetimeScope();

            // Keyed by name instead of registered as plain IMessageBusTransport, so the bus
            // factory below fetches it by that name; it also runs as a hosted service.
            builder.RegisterType<SqlMessageBusTransport>()
                .Keyed<IMessageBusTransport>(nameof(SqlMessageBusTransport))
                .As<Core.Infrastructure.Hosting.IOctopusHostedService>()
                .InstancePerRootLifetimeScope();

            builder.Register(c =>
                {
                    var transport = c.ResolveNamed<IMessageBusTransport>(nameof(SqlMessageBusTransport));
                    var lifetimeScope = c.Resolve<ILifetimeScope>();

                    // The builder's result is cast to the concrete MessageBus, and the cast throws
                    // InvalidCastException if Build returns another type.
                    return (Core.Infrastructure.MessageBus.MessageBus)new MessageBusBuilder()
                        .WithRootContainerScope(lifetimeScope)
                        .WithHandlersFromAssemblies(assembliesToScan)
                        .UseMiddleware<CorrelationIdMiddleware>()
                        .UseMiddleware<LoggingMiddleware>()
                        .UseMiddleware<UnitOfWorkMiddleware>()
                        .WithServerNodeName(c.Resolve<IServerNodeName>())
                        .WithScopeFactory(s => s.BeginLifetimeScope(b =>
                        {
                            // Inside each scope the bus opens, IOctopusPrincipalInternal resolves
                            // to one SystemRunner principal, and SpacePartitionsDefinition
                            // resolves to all partitions.
                            b.Register(ctx => ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                                .As<IOctopusPrincipalInternal>()
                                .SingleInstance();
                            b.RegisterInstance(SpacePartitionsDefinition.AllPartitions()).As<SpacePartitionsDefinition>();
                        }))
                        .WithTransport(transport)
                        .WithLogger(c.Resolve<ILogger>().ForContext<Core.Infrastructure.MessageBus.MessageBus>())
                        .WithMessageBusMetricProducer(c.Resolve<MessageBusMetricProducer>())
                        .Build();
                })
                .As<Core.Infrastructure.MessageBus.MessageBus>()
                .As<Core.Infrastructure.Hosting.IOctopusHostedService>()
                .InstancePerRootLifetimeScope();

            // We use this decorator to publish internal events when a transaction commits.
            builder.RegisterType<MessageBusTransactionalDecorator>()
                .WithParameter(
                    (p, c) => p.ParameterType == typeof(IMessageBus),
                    (p, c) => c.Resolve<Core.Infrastructure.MessageBus.MessageBus>()
                )
                .As<MessageBusTransactionalDecorator>()
                .InstancePerLifetimeScopeOnly();

            // We use this decorator to maintain correlation ID propagation within a single task
            builder.RegisterType<MessageBusCorrelationIdDecorator>()
                .WithParameter(
                    (p, c) => p.ParameterType == typeof(IMessageBus),
                    (p, c) => c.Resolve<MessageBusTransactionalDecorator>()
                )
                .As<IMessageBus>()
                .InstancePerLifetimeScopeOnly();

            // Registers every scanned type that implements some closed IEventuallyHandleEvent<T>,
            // both as each of those closed interfaces and as itself. For example, a class that
            // handles two event types is found under both.
            builder.RegisterTypes(types.Where(t => t.GetInterfaces().Any(i =>
                                i.IsGenericType &&
                                i.GetGenericTypeDefinition() == typeof(IEventuallyHandleEvent<>))).ToArray())
                       .AsClosedTypesOf(typeof(IEventuallyHandleEvent<>))
                       .AsSelf()
                       .InstancePerLifetimeScopeOnly();

            // Same scan for IEventuallyHandleEventOnEveryNode<T> implementations, giving one
            // instance per lifetime scope and none in the root scope.
            builder.RegisterTypes(types.Where(t => t.GetInterfaces().Any(i =>
                                i.IsGenericType &&
                                i.GetGenericTypeDefinition() == typeof(IEventuallyHandleEventOnEveryNode<>))).ToArray())
                       .AsClosedTypesOf(typeof(IEventuallyHandleEventOnEveryNode<>))
                       .AsSelf()
                       .InstancePerLifetimeScopeOnly();

            // Every scanned type assignable to IMessageBusMiddleware is registered as itself, with
            // one instance per lifetime scope.
            builder.RegisterTypes(types.Where(t => t.IsAssignableTo<IMessageBusMiddleware>()).ToArray()).AsSelf().InstancePerLifetimeScopeOnly();
            // Root-scoped, so the IObserver factory above shares a single checker.
            builder.RegisterType<ServiceBrokerStatusChecker>().As<IServiceBrokerStatusChecker>().InstancePerRootLifetimeScope();
        }
    }
}
