/*
 * Says whether a machine must be online or may be skipped while offline.
 */
namespace Octopus.Core.Resources
{
    public enum MachineConnectivityBehavior
    {
        ExpectedToBeOnline,
        MayBeOfflineAndCanBeSkipped
    }
}
