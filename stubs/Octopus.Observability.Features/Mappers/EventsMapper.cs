// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Observability;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Events;

namespace Octopus.Observability.Mappers;

public static class EventsMapper
{
    /// <summary>
    /// The installation id is the caller's (from its authenticated principal), not one the message names.
    /// </summary>
    public static ModifyResourceEventsSessionCommand MapModifyResourceEventsSessionCommand(FetchEventsResponse message, KubernetesMonitorInstallationId installationId)
        => new(installationId);
}
