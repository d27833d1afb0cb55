using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The deployment a process execution ran has been cancelled (runbook runs raise none).
/// </summary>
public record DeploymentCancelledServiceBusEvent(
    ServerTaskId ServerTaskId,
    DeploymentId DeploymentId,
    CorrelationId ServerTaskCorrelationId,
    Instant CreatedAt,
    ProcessExecutionId ProcessExecutionId) : IEvent, IHaveProcessExecutionId;
