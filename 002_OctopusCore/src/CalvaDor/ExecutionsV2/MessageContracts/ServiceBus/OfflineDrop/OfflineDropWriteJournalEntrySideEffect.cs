using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for a journal entry to be written into an offline drop target's project executions directory.
/// </summary>
public record OfflineDropWriteJournalEntrySideEffect(
    OfflineDropOperationId OperationId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    string PlannedActionId,
    MachineId DeploymentTargetId,
    OfflineDropJournalEntryDto OfflineDropJournalEntry,
    CorrelationId TaskLogCorrelationId,
    string? ProjectExecutionsDirectory) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
