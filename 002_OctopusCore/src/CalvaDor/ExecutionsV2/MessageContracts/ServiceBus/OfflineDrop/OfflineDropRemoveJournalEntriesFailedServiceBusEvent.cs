using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Journal entries could not be removed from an offline drop target's journal.
/// </summary>
public record OfflineDropRemoveJournalEntriesFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    StepExecutionId StepExecutionId,
    MachineId MachineId,
    KnownExecutionErrorDto Error,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
