/*
 * Publishes domain events in two stages: first to every handler registered for the event's type,
 * then as API events. For each event, handlers are resolved from the broker's lifetime scope and
 * awaited one after another, each inside its own tracing activity. Then every API event producer
 * maps the whole batch, and each resulting event goes to the mediator, to the core service bus, or
 * to both, according to its destination flags. The batch overload reaches the generic handler path
 * through reflection, so handlers bound to each event's runtime type are found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Model;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Infrastructure.DomainEvents;

class AutofacDomainEventBroker(
    ILifetimeScope lifetimeScope,
    Lazy<IMediator> mediator,
    IProduceApiEvents[] apiEventProducers,
    ICoreServiceBus coreServiceBus,
        ILogger logger)
    : IDomainEventBroker
{
    /// <summary>
    /// Looked up by name among non-public instance methods; renaming PublishDomainEvent makes this
    /// null and every batch publish fails.
    /// </summary>
    static readonly System.Reflection.MethodInfo PublishDomainEventGenericMethod = typeof(AutofacDomainEventBroker).GetMethod("PublishDomainEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    public async Task Publish<TDomainEvent>(TDomainEvent domainEvent, CancellationToken cancellationToken) where TDomainEvent : IDomainEvent
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Logs if cancellation is requested while publishing; the registration is disposed when
        // the method ends, so later cancellations are not logged.
        await using var cancellationLog = cancellationToken.Register(() => { logger.Information("Cancellation was requested while publishing domain event of type {MessageType}", typeof(TDomainEvent).Name); });

        await PublishDomainEvent(domainEvent, cancellationToken);
        // API events are produced only after every domain handler has completed, and a handler
        // exception stops them from being published.
        await PublishApiEvents([domainEvent], cancellationToken);
    }

    public async Task Publish(IReadOnlyCollection<IDomainEvent> domainEvents, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var cancellationLog = cancellationToken.Register(() => { logger.Information("Cancellation was requested while publishing domain events"); });

        await PublishDomainEvents(domainEvents, cancellationToken);
        await PublishApiEvents(domainEvents, cancellationToken);
    }

    async Task PublishDomainEvents(IReadOnlyCollection<IDomainEvent> domainEvents, CancellationToken cancellationToken)
    {
        foreach (var domainEvent in domainEvents)
        {
            // Closing the generic method over the runtime type matters: an event of runtime type X
            // resolves IHandleDomainEvent<X>[] rather than handlers of IDomainEvent.
            await (Task) PublishDomainEventGenericMethod.MakeGenericMethod(domainEvent.GetType()).Invoke(this, [domainEvent, cancellationToken])!;
        }
    }

    async Task PublishDomainEvent<TDomainEvent>(TDomainEvent domainEvent, CancellationToken cancellationToken) where TDomainEvent : IDomainEvent
    {
        // An empty array means no handlers; nothing runs and no activity is started.
        var domainEventHandlers = lifetimeScope.Resolve<IHandleDomainEvent<TDomainEvent>[]>();

        foreach (var domainEventHandler in domainEventHandlers)
        {
            using var activity = ActivitySources.Default.StartActivity("Invoking DomainEventHandler " + domainEventHandler.GetType().Name);
            // The tag value is the Type object itself, not its name as on the next tag.
            activity?.SetTag("octopus.domain_event.type.name", domainEvent.GetType());
            activity?.SetTag("octopus.domain_event_handler.type.name", domainEventHandler.GetType().Name);
            await domainEventHandler.Handle(domainEvent, cancellationToken);
        }
    }

    async Task PublishApiEvents(IReadOnlyCollection<IDomainEvent> domainEvents, CancellationToken cancellationToken)
    {
        foreach (var apiEventProducer in apiEventProducers)
        {
            var apiEvents = apiEventProducer.ProduceApiEvents(domainEvents);
            if (apiEvents.Count == 0)
            {
                continue;
            }

            foreach (var (apiEvent, destination) in apiEvents)
            {
                // The destination is checked as flags, so an event whose destination has both
                // flags set is sent to both transports.
                if (destination.HasFlag(MessageDestination.MessageBus))
                {
                    // The dynamic cast makes the mediator's Publish bind to the event's runtime
                    // type instead of IEvent.
                    await mediator.Value.Publish((dynamic) apiEvent, cancellationToken);
                }

                if (destination.HasFlag(MessageDestination.NServiceBus))
                {
                    using var activity = ActivitySources.Default.StartActivity("Publishing service bus event " + apiEvent.GetType().Name);
                    await coreServiceBus.Publish(apiEvent, cancellationToken);
                }
            }
        }
    }
}
