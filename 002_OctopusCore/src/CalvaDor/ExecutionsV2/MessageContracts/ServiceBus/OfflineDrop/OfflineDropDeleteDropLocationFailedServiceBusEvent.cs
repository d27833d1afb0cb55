using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// A dropped deployment's location could not be deleted.
/// </summary>
public record OfflineDropDeleteDropLocationFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    StepExecutionId StepExecutionId,
    MachineId MachineId,
    string DroppedTo,
    KnownExecutionErrorDto Error,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
