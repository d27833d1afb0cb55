/*
 * Wraps another bus and, before forwarding, adds the provider's current correlation id to each
 * event's metadata under "CorrelationId". Events that already carry that key pass through
 * unchanged, so an id the caller set wins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Infrastructure.Correlation;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus;

public class MessageBusCorrelationIdDecorator : IMessageBus
{
    readonly ICorrelationIdProvider correlationIdProvider;
    readonly IMessageBus inner;

    public MessageBusCorrelationIdDecorator(IMessageBus inner, ICorrelationIdProvider correlationIdProvider)
    {
        this.correlationIdProvider = correlationIdProvider;
        this.inner = inner;
    }

    public async Task Publish(IReadOnlyCollection<(IEvent Event, IReadOnlyDictionary<string, object> Metadata)> eventsAndMetadata, CancellationToken cancellationToken)
    {
        var eventsAndMetadataWithCorrelationId = eventsAndMetadata.Select(
                tuple =>
                {
                    var (@event, metadata) = tuple;
                    if (metadata.ContainsKey("CorrelationId"))
                    {
                        return tuple;
                    }

                    // Copies the caller's metadata into a new dictionary, leaving the read-only
                    // input unchanged.
                    var updatedMetadata = new Dictionary<string, object>(metadata)
                    {
                        ["CorrelationId"] = correlationIdProvider.CorrelationId.Value
                    };

                    return (@event, (IReadOnlyDictionary<string, object>)updatedMetadata);
                })
            .ToArray();

        await inner.Publish(eventsAndMetadataWithCorrelationId, cancellationToken);
    }
}
