using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Observability;

/// <summary>
/// Registers a Kubernetes monitor installation for the deployment target of the cluster it reports on.
/// </summary>
[MessageContract]
public class RegisterKubernetesMonitorCommand : ICommand<RegisterKubernetesMonitorCommand, RegisterKubernetesMonitorResponse>, ISpaceScoped
{
    protected RegisterKubernetesMonitorCommand()
    {
    }

    public RegisterKubernetesMonitorCommand(SpaceId spaceId, KubernetesMonitorInstallationId installationId, MachineId machineId)
    {
        SpaceId = spaceId;
        InstallationId = installationId;
        MachineId = machineId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public KubernetesMonitorInstallationId InstallationId { get; set; } = default!;

    [Required]
    public MachineId MachineId { get; set; } = default!;
}
