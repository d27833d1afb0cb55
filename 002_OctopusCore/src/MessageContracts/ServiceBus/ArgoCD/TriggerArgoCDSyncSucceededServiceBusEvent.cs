using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The Argo CD sync asked for under the external sync id was triggered.
/// </summary>
public class TriggerArgoCDSyncSucceededServiceBusEvent : IEvent, IHaveServerTaskId
{
    public TriggerArgoCDSyncSucceededServiceBusEvent(ExternalArgoCDSyncId externalArgoCDSyncId, ServerTaskId serverTaskId, SpaceId spaceId)
    {
        ExternalArgoCDSyncId = externalArgoCDSyncId;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
    }

    public ExternalArgoCDSyncId ExternalArgoCDSyncId { get; }
    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
}
