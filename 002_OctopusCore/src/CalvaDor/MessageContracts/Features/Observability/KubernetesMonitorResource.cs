using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// A Kubernetes monitor as the API shows it: the installation that reports for a cluster and the
/// deployment target it belongs to, in its space.
/// </summary>
public class KubernetesMonitorResource : Resource<KubernetesMonitorId>
{
    public KubernetesMonitorResource(KubernetesMonitorId id, SpaceId spaceId, KubernetesMonitorInstallationId installationId, MachineId machineId)
    {
        Id = id;
        SpaceId = spaceId;
        InstallationId = installationId;
        MachineId = machineId;
    }

    public SpaceId SpaceId { get; set; }

    public KubernetesMonitorInstallationId InstallationId { get; set; }

    public MachineId MachineId { get; set; }
}
