using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// Asks the core endpoint to sync the named Argo CD applications through the given gateways,
/// logging to the task log of the correlation id. The answer is a sync succeeded or failed event
/// that carries the same external sync id.
/// </summary>
public class TriggerArgoCDSyncCommand : ICommand
{
    public TriggerArgoCDSyncCommand(ExternalArgoCDSyncId externalArgoCDSyncId,
        ServerTaskId serverTaskId,
        SpaceId spaceId,
        CorrelationId taskLogCorrelationId,
        IReadOnlyCollection<ArgoCDGatewayId> gatewayIds,
        IReadOnlyCollection<string> applicationNames)
    {
        ExternalArgoCDSyncId = externalArgoCDSyncId;
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        TaskLogCorrelationId = taskLogCorrelationId;
        GatewayIds = gatewayIds;
        ApplicationNames = applicationNames;
    }

    public ExternalArgoCDSyncId ExternalArgoCDSyncId { get; }
    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public CorrelationId TaskLogCorrelationId { get; }
    public IReadOnlyCollection<ArgoCDGatewayId> GatewayIds { get; }
    public IReadOnlyCollection<string> ApplicationNames { get; }
}
