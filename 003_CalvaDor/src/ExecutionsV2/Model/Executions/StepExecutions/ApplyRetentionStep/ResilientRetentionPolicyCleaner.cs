/*
 * Turns each retention cleanup request into a side-effect message instead of doing the work
 * itself. Each method packs its arguments into a message type: the process, step and retention
 * policy execution ids, the machine, and the task log's correlation id. It then returns an outcome
 * from ExecutionOutcome.Executing with that message attached. No file system or directory access
 * happens here, so any result of the cleanup reaches the caller only through whatever later
 * handles the message.
 */
using Octopus.Core.Resources;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class ResilientRetentionPolicyCleaner : IRetentionPolicyCleaner
{
    /// <summary>
    /// The deployment target's id is converted with ToMachineId, so this message names the machine
    /// by the same id type that the offline drop methods below receive directly.
    /// </summary>
    public async Task<ExecutionOutcome> CleanDeploymentTarget(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        ExecutionsDeploymentTarget deploymentTarget,
        string retentionPolicySet,
        RetentionUnit retentionPeriodUnit,
        int retentionPeriodQuantityToKeep,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation)
    {
        // This completes at once: the message is built synchronously, and the await only gives the
        // async method an awaited point.
        await Task.CompletedTask;
        // The retention unit and quantity are passed through unchanged, so any check of their
        // range happens wherever the message is handled, not here.
        var sideEffect = new CleanDeploymentTargetSideEffect(
            processExecutionId,
            stepExecutionId,
            retentionPolicyExecutionId,
            deploymentTarget.Id.ToMachineId(),
            retentionPolicySet,
            retentionPeriodUnit,
            retentionPeriodQuantityToKeep,
            taskLog.CorrelationId.ToCorrelationId());
        // The returned outcome holds only the request message, built via Executing, and no result
        // of the cleanup itself.
        return ExecutionOutcome.Executing().WithMessages(sideEffect);
    }

    public JournalEntryOutcome GetAllOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        string? projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken mutexCancellationToken)
    {
        var sideEffect = new OfflineDropGetAllJournalEntriesSideEffect(
            processExecutionId,
            stepExecutionId,
            retentionPolicyExecutionId,
            machineId,
            projectExecutionsDirectory,
            taskLog.CorrelationId.ToCorrelationId());
        // The second constructor argument is null, so this outcome carries only the request
        // message; no journal entries are read by this method.
        return new JournalEntryOutcome(ExecutionOutcome.Executing().WithMessages(sideEffect), null);
    }

    public ExecutionOutcome DeleteOfflineDropLocation(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        string droppedTo,
        ITaskLog taskLog)
    {
        // droppedTo is put into the message as given; this method does not check whether that
        // directory exists.
        var sideEffect = new OfflineDropDeleteDropLocationSideEffect(
            processExecutionId,
            stepExecutionId,
            retentionPolicyExecutionId,
            machineId,
            droppedTo,
            taskLog.CorrelationId.ToCorrelationId());
        return ExecutionOutcome.Executing().WithMessages(sideEffect);
    }

    public ExecutionOutcome RemoveOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        List<string> deploymentIdsToDelete,
        string? projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken operationCancellationToken)
    {
        // deploymentIdsToDelete is neither filtered nor checked here, so an empty list is still
        // wrapped into a message and returned.
        var sideEffect = new OfflineDropRemoveJournalEntriesSideEffect(
            processExecutionId,
            stepExecutionId,
            retentionPolicyExecutionId,
            machineId,
            deploymentIdsToDelete,
            projectExecutionsDirectory,
            taskLog.CorrelationId.ToCorrelationId());
        return ExecutionOutcome.Executing().WithMessages(sideEffect);
    }
}
