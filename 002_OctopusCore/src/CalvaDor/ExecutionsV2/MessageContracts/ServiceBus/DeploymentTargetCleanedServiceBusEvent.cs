using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Retention cleaned a deployment target.
/// </summary>
public record DeploymentTargetCleanedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    StepExecutionId StepExecutionId,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
