/*
 * Mutable event naming a machine, what happened to it, and optional free-text details.
 */
using Octopus.Core.Model.Machines;

namespace Octopus.Core.DomainEvents.Events
{
    public class MachineEvent : DomainEvent
    {
        public MachineEventType EventType { get; set; }
        public Machine Machine { get; set; }
        public string Details { get; set; }
    }
}
