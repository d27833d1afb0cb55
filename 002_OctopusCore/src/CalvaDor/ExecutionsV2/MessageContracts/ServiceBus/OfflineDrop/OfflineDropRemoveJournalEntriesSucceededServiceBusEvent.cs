using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Journal entries were removed from an offline drop target's journal.
/// </summary>
public record OfflineDropRemoveJournalEntriesSucceededServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    StepExecutionId StepExecutionId,
    MachineId MachineId,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
