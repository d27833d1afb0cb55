using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Published when something happens to a deployment; the correlation id ties it to the
/// deployment's task log.
/// </summary>
[MessageContract]
public class DeploymentEvent : IEvent
{
    public DeploymentEvent(DeploymentEventType eventType, DeploymentId deploymentId, CorrelationId taskLogCorrelationId)
    {
        EventType = eventType;
        DeploymentId = deploymentId;
        TaskLogCorrelationId = taskLogCorrelationId;
    }

    public DeploymentEventType EventType { get; }

    public DeploymentId DeploymentId { get; }

    public CorrelationId TaskLogCorrelationId { get; }
}
