/*
 * Applies retention to a deployment target and handles offline drop journals within a retention
 * step. CleanDeploymentTarget is asynchronous and takes a policy set plus a unit and a quantity to
 * keep. The three offline drop methods are synchronous and identified by process, step and
 * retention policy execution ids and a machine. They read all journal entries, delete a drop
 * location, and remove the journal entries for given deployment ids.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public interface IRetentionPolicyCleaner
{
    Task<ExecutionOutcome> CleanDeploymentTarget(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        ExecutionsDeploymentTarget deploymentTarget,
        string retentionPolicySet,
        RetentionUnit retentionPeriodUnit,
        int retentionPeriodQuantityToKeep,
        ITaskLog taskLog,
        IExecutionCancellation executionCancellation);

    /// <summary>
    /// Returns a JournalEntryOutcome rather than an ExecutionOutcome, and takes a plain
    /// CancellationToken for a mutex instead of an IExecutionCancellation.
    /// </summary>
    JournalEntryOutcome GetAllOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        string projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken mutexCancellationToken);

    /// <summary>
    /// The only member here that takes no cancellation of any kind.
    /// </summary>
    ExecutionOutcome DeleteOfflineDropLocation(ProcessExecutionId processExecutionId, StepExecutionId stepExecutionId, RetentionPolicyExecutionId retentionPolicyExecutionId, MachineId machineId, string droppedTo, ITaskLog taskLog);

    ExecutionOutcome RemoveOfflineDropJournalEntries(
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        RetentionPolicyExecutionId retentionPolicyExecutionId,
        MachineId machineId,
        List<string> deploymentIdsToDelete,
        string projectExecutionsDirectory,
        ITaskLog taskLog,
        CancellationToken executionCancellationOperationCancellationToken);
}
