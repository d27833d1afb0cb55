/*
 * Defines the publishing contract, whose one abstract Publish takes a batch of events, each paired
 * with metadata. The three default overloads all lead into that batch form, so an implementation
 * needs to supply only that method.
 */
using System.Collections.Generic;
using System.Threading;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus;

[Obsolete("Please use IMessageBusServiceBus instead.")]
public interface IMessageBus
{
    Task Publish(IReadOnlyCollection<(IEvent Event, IReadOnlyDictionary<string, object> Metadata)> eventsAndMetadata, CancellationToken cancellationToken);

    Task Publish(IEvent @event, CancellationToken cancellationToken)
    {
        return Publish(@event, new Dictionary<string, object>(), cancellationToken);
    }

    Task Publish(IEvent @event, IReadOnlyDictionary<string, object> metadata, CancellationToken cancellationToken)
    {
        return Publish([(@event, metadata)], cancellationToken);
    }

    Task Publish(IReadOnlyCollection<IEvent> events, CancellationToken cancellationToken)
    {
        // Each event gets its own new empty metadata dictionary, not a shared one.
        return Publish(events.Select(@event => (@event, (IReadOnlyDictionary<string, object>)new Dictionary<string, object>())).ToArray(), cancellationToken);
    }
}
