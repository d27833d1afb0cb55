using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for the journal entries of the given deployments to be removed from an offline drop target's journal.
/// </summary>
public record OfflineDropRemoveJournalEntriesSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    RetentionPolicyExecutionId RetentionPolicyExecutionId,
    MachineId MachineId,
    List<string> DeploymentIdsToDelete,
    string? ProjectExecutionsDirectory,
    CorrelationId CorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, IHaveRetentionPolicyExecutionId;
