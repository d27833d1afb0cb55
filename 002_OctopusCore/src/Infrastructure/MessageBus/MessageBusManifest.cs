/*
 * Groups events with their metadata for publishing: each entry pairs one event with a metadata
 * dictionary, and Combine merges several manifests into one. A manifest built from many events
 * gives every entry the same metadata dictionary instance, and Combine reuses the existing entry
 * objects rather than rebuilding them.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.MessageBus
{
    public interface IMessageBusManifestEntry
    {
        IEvent Event { get; }
        IReadOnlyDictionary<string, object> Metadata { get; }

        void Deconstruct(out IEvent @event, out IReadOnlyDictionary<string, object> metadata)
        {
            @event = Event;
            metadata = Metadata;
        }
    }

    class MessageBusManifest : IMessageBusManifest
    {
        public MessageBusManifest(IEvent @event, IReadOnlyDictionary<string, object> metadata)
        {
            Entries = new List<Entry> { new Entry(@event, metadata) };
        }

        public MessageBusManifest(IEnumerable<IEvent> events, IReadOnlyDictionary<string, object> metadata)
        {
            Entries = events.Select(e => new Entry(e, metadata)).ToList();
        }

        MessageBusManifest(IReadOnlyCollection<IMessageBusManifestEntry> entries)
        {
            Entries = entries;
        }

        public IReadOnlyCollection<IMessageBusManifestEntry> Entries { get; }

        public static IMessageBusManifest Combine(IEnumerable<IMessageBusManifest> manifests)
        {
            // Entries keep the order of the input manifests and, within each manifest, their own
            // order.
            return new MessageBusManifest([..manifests.SelectMany(m => m.Entries)]);
        }

        class Entry : IMessageBusManifestEntry
        {
            public Entry(IEvent @event, IReadOnlyDictionary<string, object> metadata)
            {
                Event = @event;
                Metadata = metadata;
            }

            public IEvent Event { get; }
            public IReadOnlyDictionary<string, object> Metadata { get; }
        }
    }
}
