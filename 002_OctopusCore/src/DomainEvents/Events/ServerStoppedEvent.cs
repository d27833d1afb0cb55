/*
 * Event stamped with the UTC time of its construction, stored in StopppedDate.
 */
using System;

namespace Octopus.Core.DomainEvents.Events
{
    public class ServerStoppedEvent : DomainEvent
    {
        public ServerStoppedEvent()
        {
            StopppedDate = DateTime.UtcNow;
        }

        public DateTime StopppedDate { get; set; }
    }
}
