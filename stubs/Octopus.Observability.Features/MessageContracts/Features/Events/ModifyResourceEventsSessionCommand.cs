// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Observability.MessageContracts.Features.Events;

/// <summary>
/// Changes a resource events session with what a monitor sent back on its events stream; names the
/// monitor installation that sent it.
/// </summary>
public class ModifyResourceEventsSessionCommand : ICommand<ModifyResourceEventsSessionCommand, ModifyResourceEventsSessionResponse>
{
    public ModifyResourceEventsSessionCommand(KubernetesMonitorInstallationId installationId)
    {
        InstallationId = installationId;
    }

    public KubernetesMonitorInstallationId InstallationId { get; }
}

public class ModifyResourceEventsSessionResponse
{
}
