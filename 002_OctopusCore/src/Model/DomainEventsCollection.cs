/*
 * Collects raised domain events and hands them over in one batch through GetAndClear. Each event
 * is stamped from a static counter shared by every instance, so sequence numbers rise across all
 * collections in the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Octopus.Core.Model
{
    public readonly record struct SequencedDomainEvent(long Sequence, IDomainEvent DomainEvent);

    public class DomainEventsCollection
    {
        static long sequenceCounter = 0;

        public void Raise<TEvent>(TEvent e)
            where TEvent : IDomainEvent
        {
            events.Add(new SequencedDomainEvent(Interlocked.Increment(ref sequenceCounter), e));
        }

        public IReadOnlyCollection<SequencedDomainEvent> GetAndClear()
        {
            // Copies before clearing, so the returned array survives the clear.
            var events = this.events.ToArray();
            this.events.Clear();
            return events;
        }

        public bool Any(Func<IDomainEvent, bool> predicate)
            => events.Any(e => predicate(e.DomainEvent));
        
        private readonly List<SequencedDomainEvent> events = new();
    }
}
