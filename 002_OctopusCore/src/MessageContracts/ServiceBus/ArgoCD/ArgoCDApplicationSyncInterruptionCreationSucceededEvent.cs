using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The Argo CD application sync interruption asked for under the external id was created;
/// InterruptionId is the id it was stored under.
/// </summary>
public class ArgoCDApplicationSyncInterruptionCreationSucceededEvent : IEvent, IHaveServerTaskId
{
    public ArgoCDApplicationSyncInterruptionCreationSucceededEvent(ServerTaskId serverTaskId, SpaceId spaceId, ExternalVerifyArgoCDApplicationHealthyId externalId, InterruptionId interruptionId)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ExternalId = externalId;
        InterruptionId = interruptionId;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public ExternalVerifyArgoCDApplicationHealthyId ExternalId { get; }
    public InterruptionId InterruptionId { get; }
}
