/*
 * Turns each SomethingHappenedToAMachineDomainEvent into a stored event. Handle first maps the
 * machine event type to an event category and a short phrase. It then builds text from the machine
 * type's display name, a reference to the machine's name and id, and that phrase. It attaches the
 * details and the machine as the model, and saves the result under the space id taken from the
 * machine's concrete type. Unsupported types or health states throw before anything is stored.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.Spaces;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources.Machines;
using Octopus.Core.Resources.Machines.Events;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Machines.Events;

public class WhenSomethingHappensToAMachine : IHandleDomainEvent<SomethingHappenedToAMachineDomainEvent>
{
    readonly IEventStore eventStore;

    public WhenSomethingHappensToAMachine(IEventStore eventStore)
        => this.eventStore = eventStore;

    public async Task Handle(SomethingHappenedToAMachineDomainEvent e, CancellationToken cancellationToken)
    {
        var machine = e.Machine;
        // Runs before the builder, so an unsupported type or health state throws without touching
        // the event store. For example, MachineDisabled gives EventCategory.MachineDisabled and
        // the phrase 'was disabled', so the text reads the type's display name, the machine
        // reference, then 'was disabled'.
        var eventCategory = EventCategoryFromEventType(machine, e.MachineEventType, out var categoryMessage);

        var builder = Event
            .Build(eventCategory, GetSpaceIdForMachine(machine))
            .Append(machine.GetType().DisplayName())
            .Append(" ")
            .AppendReference(machine.Name, machine.Id)
            .Append(" ")
            .Append(categoryMessage)
            .WithDetails(e.Details)
            .ForModel(machine);

        await eventStore.StoreAsync(builder, cancellationToken);
    }

    /// <summary>
    /// Public and static, so it can be called without a handler instance. Each supported case sets
    /// categoryMessage and returns a category; any other enum value falls out of the switch to the
    /// exception below.
    /// </summary>
    public static EventCategory EventCategoryFromEventType(Machine machine, MachineEventType type, out string categoryMessage)
    {
        switch (type)
        {
            case MachineEventType.MachineAdded:
                categoryMessage = "was created (domain-event)";
                return EventCategory.MachineAdded;

            case MachineEventType.MachineDeleted:
                categoryMessage = "was deleted (domain-event)";
                return EventCategory.MachineDeleted;

            case MachineEventType.MachineDeploymentRelatedPropertyWasUpdated:
                categoryMessage = "was modified (domain-event)";
                return EventCategory.MachineDeploymentRelatedPropertyWasUpdated;

            case MachineEventType.MachineEnabled:
                categoryMessage = "was enabled";
                return EventCategory.MachineEnabled;

            case MachineEventType.MachineDisabled:
                categoryMessage = "was disabled";
                return EventCategory.MachineDisabled;

            case MachineEventType.MachineHealthChanged:
                // Picks the category from the machine's health at the time the event is handled; a
                // null Health makes each of these checks false.
                if (machine.Health?.Status == MachineStatus.HasWarnings)
                {
                    categoryMessage = "became healthy but has warnings";
                    return EventCategory.MachineHasWarnings;
                }

                if (machine.Health?.Status == MachineStatus.Healthy)
                {
                    categoryMessage = "became healthy";
                    return EventCategory.MachineHealthy;
                }

                if (machine.Health?.Status == MachineStatus.Unhealthy)
                {
                    categoryMessage = "became unhealthy";
                    return EventCategory.MachineUnhealthy;
                }

                if (machine.Health?.Status == MachineStatus.Unavailable)
                {
                    categoryMessage = "became unavailable";
                    return EventCategory.MachineUnavailable;
                }

                // Reached when Health is null or its status is none of the four above; breaking
                // out leads to the exception below instead of returning a category.
                break;

            case MachineEventType.MachineCleanupFailed:
                categoryMessage = "was marked as unavailable but failed to be removed during cleanup";
                return EventCategory.MachineCleanupFailed;
        }

        // Shared failure path for unmatched event types and unmatched health states; the caller
        // never reads categoryMessage because the method does not return.
        throw new Exception("Unsupported machine event type.");
    }

    /// <summary>
    /// Only deployment targets and workers yield a space id here; any other Machine subtype throws
    /// InvalidModelTypeUsedWithSpacePartitionException.
    /// </summary>
    private static SpaceId GetSpaceIdForMachine(Machine machine)
    {
        // A null machine gives a null space id instead of throwing in this method.
        if (machine == null)
            return null!;
        return machine switch
        {
            DeploymentTarget deploymentTarget => deploymentTarget.SpaceId,
            Worker worker => worker.SpaceId,
            _ => throw new InvalidModelTypeUsedWithSpacePartitionException(machine.GetType())
        };
    }
}
