/*
 * After the mediator publishes an event, forwards it to an external bus. If the service bus is
 * inactive, the event goes only to the message bus. Otherwise it is sent to the service bus with
 * its correlation id; if that fails because the endpoint has not started yet, a failure metric is
 * recorded and the message bus is used instead. After a successful service bus publish, events
 * that some scanned type handles through IEventuallyHandleEventOnEveryNode<> are also sent to the
 * message bus flagged ClusterWideOnly.
 */
using Autofac;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.MessageBus;
using Octopus.Core.Infrastructure.MessageBus.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Serilog;

namespace Octopus.Core.Infrastructure.Mediator.Extensions;

public class MessageBusSiphoningExtension : IMediatorExtension
{
    /// <summary>
    /// Built once, on first use: for every scanned type implementing the open generic, walks its
    /// full hierarchy and collects the type argument of each closed
    /// IEventuallyHandleEventOnEveryNode&lt;T&gt;; a handler implementing
    /// IEventuallyHandleEventOnEveryNode&lt;FooEvent&gt; contributes FooEvent.
    /// </summary>
    private static readonly Lazy<Type[]> EventTypesWithClusterWideHandlers = new(() => AppDomainScanner.OctopusTypes
        .Where(t => t.IsAssignableToOpenGeneric(typeof(IEventuallyHandleEventOnEveryNode<>)))
        .SelectMany(t => t.GetCompleteHierarchy())
        .Where(t => t.IsConstructedGenericType && (t.GetGenericTypeDefinition() == typeof(IEventuallyHandleEventOnEveryNode<>)))
        .Select(t => t.GenericTypeArguments.First())
        .ToArray());

    readonly IMessageBus messageBus;
    readonly ICorrelationIdProvider correlationIdProvider;
    readonly IMessageBusServiceBus messageBusServiceBus;
    readonly IMessageBusEndpointMetricProducer messageBusEndpointMetricProducer;
    readonly ServiceBusIsActive serviceBusIsActive;
    readonly ILogger logger;

    public MessageBusSiphoningExtension(IMessageBus messageBus, ICorrelationIdProvider correlationIdProvider, IMessageBusServiceBus messageBusServiceBus,
        IMessageBusEndpointMetricProducer messageBusEndpointMetricProducer, ServiceBusIsActive serviceBusIsActive, ILogger logger)
    {
        this.messageBus = messageBus;
        this.correlationIdProvider = correlationIdProvider;
        this.messageBusServiceBus = messageBusServiceBus;
        this.messageBusEndpointMetricProducer = messageBusEndpointMetricProducer;
        this.serviceBusIsActive = serviceBusIsActive;
        this.logger = logger;
    }

    public async Task AfterPublish<TEvent>(TEvent @event, ILifetimeScope scope, CancellationToken cancellationToken) where TEvent : IEvent
    {
        // The runtime type is used for logging and metrics, while the cluster-wide check below
        // uses the static TEvent.
        var typeOfEvent = @event.GetType();
        var correlationId = correlationIdProvider.CorrelationId;

        if (!serviceBusIsActive.Value)
        {
            logger.Debug("ServiceBus is not active. Publishing {EventType} with {CorrelationId} to MessageBus.", typeOfEvent.FriendlyName(), correlationId);
            // Without the service bus, the message bus is the only destination and no
            // ClusterWideOnly flag is set.
            await PublishToMessageBus(@event, correlationId, new Dictionary<string, object>(), cancellationToken);
            return;
        }

        try
        {
            // The catch filter matches only this exact message text; any other exception from the
            // service bus propagates to the caller and the cluster-wide publish below is skipped.
            await PublishToServiceBus(@event, correlationId, cancellationToken);
        }
        catch (InvalidOperationException ex) when (ex.Message.Equals("The message session can only be used after the endpoint is started."))
        {
            logger.Warning(ex, "Failed to publish {EventType} with {CorrelationId} to NServiceBus. Reverting to MessageBus.", typeOfEvent.FriendlyName(), correlationId);
            messageBusEndpointMetricProducer.RecordPublishFailure(@event.GetType());
            
            // The fallback publish returns early, so it never adds the ClusterWideOnly copy even
            // for cluster-wide event types.
            await PublishToMessageBus(@event, correlationId, new Dictionary<string, object>(), cancellationToken);
            return;
        }

        // Reached only after a successful service bus publish; the extra message bus copy is what
        // lets every node's handlers see the event.
        if (HasClusterWideHandlers<TEvent>())
        {
            var metadata = new Dictionary<string, object>
            {
                { "ClusterWideOnly", true }
            };
            
            await PublishToMessageBus(@event, correlationId, metadata, cancellationToken);
        }
    }

    public async Task PublishToServiceBus<TEvent>(TEvent @event, CorrelationId correlationId,  CancellationToken cancellationToken) where TEvent : IEvent
    {
        // Service bus metadata is string-valued, unlike the object-valued dictionary sent to the
        // message bus.
        var metadata = new Dictionary<string, string>
        {
            { "CorrelationId", correlationId.Value }
        };

        await messageBusServiceBus.Publish(@event, metadata, cancellationToken);

        logger.Verbose("Published {MessageType} with {CorrelationId} to NServiceBus", @event.GetType().FriendlyName(), correlationId);
    }

    public async Task PublishToMessageBus<TEvent>(TEvent @event, CorrelationId correlationId, Dictionary<string, object> metadata, CancellationToken cancellationToken) where TEvent : IEvent
    {
        // Add throws if the dictionary already holds a CorrelationId key, so callers must pass a
        // dictionary without one; every caller here creates a fresh one.
        metadata.Add("CorrelationId", correlationId.Value);
        
        await messageBus.Publish(@event, metadata, cancellationToken);
        
        logger.Verbose("Published {EventType} with {CorrelationId} to MessageBus", @event.GetType().FriendlyName(), correlationId);
    }

    bool HasClusterWideHandlers<TEvent>() where TEvent : IEvent
    {
        // Exact type match on the static TEvent: a derived event published as its base type
        // matches only if the base type is in the list.
        return EventTypesWithClusterWideHandlers.Value.Contains(typeof(TEvent));
    }
}
