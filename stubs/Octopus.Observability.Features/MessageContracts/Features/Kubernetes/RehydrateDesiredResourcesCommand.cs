// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// Sends a monitor, once it has connected, the desired resources held for the cluster (machine) it is
/// linked to in a space.
/// </summary>
public class RehydrateDesiredResourcesCommand : ICommand<RehydrateDesiredResourcesCommand, RehydrateDesiredResourcesResponse>
{
    public RehydrateDesiredResourcesCommand(KubernetesMonitorInstallationId installationId, SpaceId spaceId, MachineId machineId)
    {
        InstallationId = installationId;
        SpaceId = spaceId;
        MachineId = machineId;
    }

    public KubernetesMonitorInstallationId InstallationId { get; }
    public SpaceId SpaceId { get; }
    public MachineId MachineId { get; }
}

public class RehydrateDesiredResourcesResponse
{
}
