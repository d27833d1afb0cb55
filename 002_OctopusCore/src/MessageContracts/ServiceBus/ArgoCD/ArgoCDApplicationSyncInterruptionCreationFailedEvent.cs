using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// No Argo CD application sync interruption was created for the external id, because it failed
/// or because no application source was updated; carries the reason.
/// </summary>
public class ArgoCDApplicationSyncInterruptionCreationFailedEvent : IEvent, IHaveServerTaskId
{
    public ArgoCDApplicationSyncInterruptionCreationFailedEvent(ServerTaskId serverTaskId, SpaceId spaceId, ExternalVerifyArgoCDApplicationHealthyId externalId, string errorMessage)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ExternalId = externalId;
        ErrorMessage = errorMessage;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public ExternalVerifyArgoCDApplicationHealthyId ExternalId { get; }
    public string ErrorMessage { get; }
}
