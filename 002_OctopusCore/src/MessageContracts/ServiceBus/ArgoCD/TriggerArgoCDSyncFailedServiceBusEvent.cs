using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The Argo CD sync asked for under the external sync id failed; carries the error message.
/// </summary>
public class TriggerArgoCDSyncFailedServiceBusEvent : IEvent, IHaveServerTaskId
{
    public TriggerArgoCDSyncFailedServiceBusEvent(ExternalArgoCDSyncId externalArgoCDSyncId, ServerTaskId serverTaskId, SpaceId spaceId, string errorMessage)
    {
        ExternalArgoCDSyncId = externalArgoCDSyncId;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ErrorMessage = errorMessage;
    }

    public ExternalArgoCDSyncId ExternalArgoCDSyncId { get; }
    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public string ErrorMessage { get; }
}
