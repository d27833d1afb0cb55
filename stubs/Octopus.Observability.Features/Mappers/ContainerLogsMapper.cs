// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Observability;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;

namespace Octopus.Observability.Mappers;

public static class ContainerLogsMapper
{
    /// <summary>
    /// The installation id is the caller's (from its authenticated principal), not one the message names.
    /// </summary>
    public static ModifyContainerLogSessionCommand MapModifyContainerLogSessionCommand(FetchContainerLogsResponse message, KubernetesMonitorInstallationId installationId)
        => new(installationId);
}
