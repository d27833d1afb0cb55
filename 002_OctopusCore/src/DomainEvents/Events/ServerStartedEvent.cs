/*
 * Event stamped with the UTC time of its construction, stored in StartDate.
 */
using System;

namespace Octopus.Core.DomainEvents.Events
{
    public class ServerStartedEvent : DomainEvent
    {
        public ServerStartedEvent()
        {
            StartDate = DateTime.UtcNow;
        }

        public DateTime StartDate { get; set; }
    }
}
