/*
 * Health and connection states of a machine; Healthy is the first member, so an unset value reads
 * as Healthy.
 */
namespace Octopus.Core.Model.Machines
{
    public enum MachineStatus
    {
        Healthy,
        HasWarnings,
        Unhealthy,
        Unavailable,
        Online,
        NeedsUpgradeCheck,
        CalamariNotFound,
        NeedsUpgrade,
        ConnectionFailed,
        Offline,
        Unknown,
        Disabled,
        ExecutionFailed,
        NeedsForceUpgrade
    }
}
