/*
 * Kinds of machine change; Unknown is explicitly zero, so it is the value an unset field holds.
 */
namespace Octopus.Core.DomainEvents.Events
{
    public enum MachineEventType
    {
        Unknown = 0,
        MachineAdded,
        MachineDeleted,
        MachineDeploymentRelatedPropertyWasUpdated,
        MachineEnabled,
        MachineDisabled,
        MachineHealthChanged,
        MachineCleanupFailed,
    }
}
