/*
 * Records machine domain events in the event store. Raise ignores anything that is not a
 * MachineEvent of one of seven handled types. For the rest it maps the type to an event category
 * and a message fragment; for health events it also looks at the machine's current health status.
 * It then builds an event reading as the machine's type display name, a reference to the machine,
 * and the message, with the domain event's details attached. The event is stored against the
 * machine in its own transaction.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Policies
{
    public class MachineDomainEventListener : IObserveDomainEvents
    {
        readonly IRelationalStore store;
        readonly IEventStore eventStore;

        public MachineDomainEventListener(IRelationalStore store, IEventStore eventStore)
        {
            this.store = store;
            this.eventStore = eventStore;
        }

        public void Raise(DomainEvent domainEvent)
        {
            var machineEvent = domainEvent as MachineEvent;
            // Other domain events pass through this observer untouched.
            if (machineEvent == null)
                return;

            // These are exactly the types the switch below handles. Filtering here keeps other
            // machine event types from reaching the throw at the end of that method.
            var handledEvents = new List<MachineEventType> { MachineEventType.Created,
                MachineEventType.Deleted,
                MachineEventType.Modified,
                MachineEventType.Enabled,
                MachineEventType.Disabled,
                MachineEventType.Health,
                MachineEventType.DeleteFailedDuringCleanup
            };

            if (!handledEvents.Contains(machineEvent.EventType))
                return;

            var machine = machineEvent.Machine;

            // Each event gets its own transaction, marked retriable for the insert and select it
            // performs.
            using (var transaction = store.BeginTransaction(RetriableOperation.Insert | RetriableOperation.Select, "MachineDomainEventListener"))
            {
                string categoryMessage;
                var eventCategory = EventCategoryFromEventType(machine, machineEvent.EventType, out categoryMessage);
                var machineEventType = Event.Build(eventCategory)
                    .Append(machine.GetType().DisplayName())
                    .Append(" ")
                    .AppendReference(machine.Name, machine.Id)
                    .Append(" ")
                    .Append(categoryMessage)
                    .WithDetails(machineEvent.Details);

                // The machine is passed so the stored event is linked to it.
                eventStore.Store(transaction, machineEventType, machine);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Always sets categoryMessage before returning; any type the switch does not cover throws
        /// instead.
        /// </summary>
        public static EventCategory EventCategoryFromEventType(Machine machine, MachineEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case MachineEventType.Created:
                    categoryMessage = "was created (domain-event)";
                    return EventCategory.MachineCreated;
                case MachineEventType.Deleted:
                    categoryMessage = "was deleted (domain-event)";
                    return EventCategory.MachineDeleted;
                case MachineEventType.Modified:
                    categoryMessage = "was modified (domain-event)";
                    return EventCategory.MachineModified;
                case MachineEventType.Enabled:
                    categoryMessage = "was enabled";
                    return EventCategory.MachineEnabled;
                case MachineEventType.Disabled:
                    categoryMessage = "was disabled";
                    return EventCategory.MachineDisabled;
                case MachineEventType.Health:
                    // A null Health makes every comparison here false, so the generic "had a
                    // change in health" category is used.
                    if (machine.Health?.Status == MachineStatus.Healthy)
                    { 
                        categoryMessage = "became healthy";
                        return EventCategory.MachineHealthHealthy;
                    }
                    if (machine.Health?.Status == MachineStatus.HealthyWithWarnings)
                    {
                        categoryMessage = "became healthy but has warnings";
                        return EventCategory.MachineHealthHealthyWithWarnings;
                    }
                    if (machine.Health?.Status == MachineStatus.Unhealthy)
                    {   
                        categoryMessage = "became unhealthy";
                        return EventCategory.MachineHealthUnhealthy;
                    }
                    if (machine.Health?.Status == MachineStatus.Unavailable)
                    {
                        categoryMessage = "became unavailable";
                        return EventCategory.MachineHealthUnavailable;
                    }
                    categoryMessage = "had a change in health";
                    return EventCategory.MachineHealthChanged;
                case MachineEventType.DeleteFailedDuringCleanup:
                    categoryMessage = "was marked as unavailable but failed to be removed during cleanup";
                    return EventCategory.MachineUnavailableForCleanupHadExceptions;
            }

            // Reached only by machine event types missing from the switch.
            throw new Exception("Unsupported machine event type.");
        }
    }
}
