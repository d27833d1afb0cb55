/*
 * Publishes batches of events through a transport and, as a hosted service, runs one message pump
 * per handler type. StartAsync builds and starts a pump for each handler type through the factory
 * and keeps them in messagePumps. StopAsync disposes them one after another. Publish wraps each
 * event and its metadata in a manifest, combines the manifests, and hands the single result to the
 * transport.
 */
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Threading;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Infrastructure.MessageBus.Transports;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus;

[Obsolete("Use MessageBusServiceBus instead.")]
public class MessageBus : IMessageBus, IOctopusHostedService
{
    readonly IMessageBusTransport transport;
    readonly Type[] eventHandlerTypes;
    readonly IMessagePumpFactory messagePumpFactory;
    /// <summary>
    /// Null until StartAsync runs, and a non-null value marks the bus as started.
    /// </summary>
    IMessagePump[]? messagePumps;

    public MessageBus(IMessageBusTransport transport, Type[] eventHandlerTypes, IMessagePumpFactory messagePumpFactory)
    {
        this.transport = transport;
        this.eventHandlerTypes = eventHandlerTypes;
        this.messagePumpFactory = messagePumpFactory;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (messagePumps != null)
        {
            throw new InvalidOperationException("MessagePumps have already been started. StartAsync should only be called once");
        }

        // With an empty handler list no pump is created, but messagePumps still becomes non-null,
        // so a second StartAsync call still throws.
        messagePumps = eventHandlerTypes
            .Select(handlerType => messagePumpFactory.Build(handlerType))
            .Do(messagePump => messagePump.Start())
            .ToArray();
        await Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // StopAsync before StartAsync does nothing. The array is not cleared after disposal, so
        // StartAsync cannot run again.
        if (messagePumps != null)
        {
            foreach (var messagePump in messagePumps)
            {
                await messagePump.DisposeAsync();
            }
        }
    }

    public async Task Publish(IReadOnlyCollection<(IEvent Event, IReadOnlyDictionary<string, object> Metadata)> eventsAndMetadata, CancellationToken cancellationToken)
    {
        // An empty batch returns before any activity is started or the transport is called.
        if (eventsAndMetadata.Count == 0)
        {
            return;
        }

        using var activity = ActivitySources.MessageBus.StartActivity("Publish MessageBus Events");
        var manifests = eventsAndMetadata.Select(valuePair => new MessageBusManifest(valuePair.Event, valuePair.Metadata)).ToArray();

        var combinedManifest = MessageBusManifest.Combine(manifests);
        await transport.Publish(combinedManifest, cancellationToken);
    }
}
