using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Retention could not clean a deployment target, with the error.
/// </summary>
public record DeploymentTargetCleaningFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    StepExecutionId StepExecutionId,
    KnownExecutionErrorDto Error,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
