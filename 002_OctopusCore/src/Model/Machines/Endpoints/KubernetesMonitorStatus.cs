/*
 * Kubernetes monitor states; NotRegistered is first, so a zero value reads as NotRegistered.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public enum KubernetesMonitorStatus
    {
        NotRegistered,
        Offline,
        Online
    }
}
