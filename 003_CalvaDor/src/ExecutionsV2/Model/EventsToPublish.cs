/*
 * Collects events to publish in insertion order behind a read-only collection view. Add and
 * AddRange append, keeping duplicates, and Clear empties the list so the same instance can be
 * refilled.
 */
using System.Collections;
using System.Collections.Generic;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model
{
    public class EventsToPublish : IReadOnlyCollection<IEvent>
    {
        readonly List<IEvent> events = new List<IEvent>();

        public void Add(IEvent @event)
        {
            events.Add(@event);
        }

        public void AddRange(IEnumerable<IEvent> eventsToAdd)
        {
            // A null sequence throws ArgumentNullException from List.AddRange.
            events.AddRange(eventsToAdd);
        }

        public void Clear()
        {
            events.Clear();
        }

        public IEnumerator<IEvent> GetEnumerator()
        {
            // Adding while an enumeration is in progress makes the List enumerator throw
            // InvalidOperationException on its next step.
            return events.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count => events.Count;
    }
}
