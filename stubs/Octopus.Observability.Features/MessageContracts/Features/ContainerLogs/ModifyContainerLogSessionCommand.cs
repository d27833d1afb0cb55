// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Observability.MessageContracts.Features.ContainerLogs;

/// <summary>
/// Changes a container logs session with what a monitor sent back on its logs stream; names the
/// monitor installation that sent it.
/// </summary>
public class ModifyContainerLogSessionCommand : ICommand<ModifyContainerLogSessionCommand, ModifyContainerLogSessionResponse>
{
    public ModifyContainerLogSessionCommand(KubernetesMonitorInstallationId installationId)
    {
        InstallationId = installationId;
    }

    public KubernetesMonitorInstallationId InstallationId { get; }
}

public class ModifyContainerLogSessionResponse
{
}
