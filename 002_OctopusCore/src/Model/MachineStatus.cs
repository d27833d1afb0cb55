/*
 * Two-value machine reachability state: either online or offline.
 */
namespace Octopus.Core.Model
{
    public enum MachineStatus
    {
        Online,
        Offline
    }
}
