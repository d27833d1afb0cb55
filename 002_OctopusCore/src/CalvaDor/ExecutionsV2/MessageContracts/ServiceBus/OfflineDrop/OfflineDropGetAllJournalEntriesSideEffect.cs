using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for every journal entry of an offline drop target's project executions directory, for retention to choose from.
/// </summary>
public record OfflineDropGetAllJournalEntriesSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    MachineId MachineId,
    string? ProjectExecutionsDirectory,
    CorrelationId CorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
