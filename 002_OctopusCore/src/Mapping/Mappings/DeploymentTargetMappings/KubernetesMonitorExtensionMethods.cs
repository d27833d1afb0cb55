/*
 * Builds a Kubernetes monitor resource by passing the monitor's id, space id, installation id and
 * machine id to the resource constructor, in that order.
 */
using Octopus.Core.Model.Observability;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;

public static class KubernetesMonitorExtensionMethods
{
    public static KubernetesMonitorResource ToKubernetesMonitorResource(this KubernetesMonitor source)
    {
        return new KubernetesMonitorResource(
            source.Id,
            source.SpaceId,
            source.InstallationId,
            source.MachineId);
    }
}
