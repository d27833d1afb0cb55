/*
 * Kinds of machine event; Unknown is 0, so an unset value reads as Unknown.
 */
namespace Octopus.Core.Resources.Machines.Events
{
    public enum MachineEventType
    {
        Unknown,
        MachineAdded,
        MachineDeleted,
        MachineDeploymentRelatedPropertyWasUpdated,
        MachineEnabled,
        MachineDisabled,
        MachineHealthChanged,
        MachineCleanupFailed
    }
}
