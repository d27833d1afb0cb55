/*
 * Adapts a concrete RetentionPolicyCleaner to the IRetentionPolicyCleaner interface. Each method
 * drops the process, step and retention-policy execution IDs, and the machine ID where one is
 * given. It passes the remaining arguments straight to the wrapped cleaner and turns the result
 * into an ExecutionOutcome, adding no retries and keeping no state beyond the wrapped instance.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.MessageContracts;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Core.Resources;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class NonResilientRetentionPolicyCleaner : IRetentionPolicyCleaner
{
    /// <summary>
    /// The only state; every interface call is delegated to this instance.
    /// </summary>
    readonly RetentionPolicyCleaner retentionPolicyCleaner;

    public NonResilientRetentionPolicyCleaner(RetentionPolicyCleaner retentionPolicyCleaner) =>
        this.retentionPolicyCleaner = retentionPolicyCleaner;

    public async Task<ExecutionOutcome> CleanDeploymentTarget(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        ExecutionsDeploymentTarget deploymentTarget,
        string retentionPolicySet,
        RetentionUnit retentionPeriodUnit,
        int retentionPeriodQuantityToKeep,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation
    )
    {
        await Task.CompletedTask;
        // Of the execution cancellation, only its operation token is passed on to the cleaner.
        return ExecutionOutcome.FromPossibleError(await retentionPolicyCleaner.CleanDeploymentTarget(
            deploymentTarget,
            retentionPolicySet,
            retentionPeriodUnit,
            retentionPeriodQuantityToKeep,
            taskLog,
            executionCancellation.OperationCancellationToken
        ));
    }

    public JournalEntryOutcome GetAllOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        string projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken mutexCancellationToken
    )
    {
        // The one result feeds both parts of the returned JournalEntryOutcome: its status becomes
        // the ExecutionOutcome and its Value becomes the entry list, so the two should be read
        // together.
        var outcome =
            retentionPolicyCleaner.GetAllOfflineDropJournalEntries(projectExecutionsDirectory, taskLog, mutexCancellationToken);
        return new JournalEntryOutcome(
            ExecutionOutcome.FromResult(outcome),
            outcome.Value
        );
    }

    public ExecutionOutcome DeleteOfflineDropLocation(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        string droppedTo,
        ITaskLog taskLog
    )
    {
        // The outcome is Complete once this call returns, whatever the cleaner did; only a thrown
        // exception, which propagates uncaught here, keeps it from completing.
        retentionPolicyCleaner.DeleteOfflineDropLocation(droppedTo, taskLog);
        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// Unlike the journal lookup, which receives a mutex token, this forwards the caller's
    /// operation token, and any error the cleaner returns is reported through FromPossibleError.
    /// </summary>
    public ExecutionOutcome RemoveOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        List<string> deploymentIdsToDelete,
        string projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken operationCancellationToken
    ) =>
        ExecutionOutcome.FromPossibleError(retentionPolicyCleaner.RemoveOfflineDropJournalEntries(deploymentIdsToDelete, projectExecutionsDirectory, taskLog,
            operationCancellationToken));
}
