/*
 * Wraps an event with a UTC timestamp and a label for its type.
 */
using System;

namespace Octopus.Core.DomainEvents
{
    public class PayloadWrapper
    {
        public PayloadWrapper(DomainEvent payload)
        {
            Payload = payload;
            // Removes every "Event" substring from the runtime type name; for example,
            // MachineEvent becomes Machine and ServerStartedEvent becomes ServerStarted.
            EventType = payload.GetType().Name.Replace("Event", "");
            Timestamp = DateTime.UtcNow;
        }

        public DateTime Timestamp { get; }
        public string EventType { get;}
        public DomainEvent Payload { get; }
    }
}
