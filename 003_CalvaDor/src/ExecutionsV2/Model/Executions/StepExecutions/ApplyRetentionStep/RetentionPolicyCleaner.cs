/*
 * Performs retention cleanup directly rather than by message. Cleaning a deployment target is
 * handed to the ad hoc action dispatcher cleaner. Reading and removing offline drop journal
 * entries each build a fresh DeploymentJournal over the shared file system, the throttled
 * cluster-wide mutex and the given project executions directory. Drop folders are deleted through
 * the file system. Failures come back as return values from KnownExecutionError.TryCatch,
 * TryCatchAsync and Result.Create, except folder deletion, which only logs.
 */
using Octopus.Core.Resources;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class RetentionPolicyCleaner
{
    readonly AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner;
    readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    readonly IOctopusFileSystem fileSystem;

    public RetentionPolicyCleaner(
        AdHocActionDispatcherRetentionPolicyCleaner adHocActionDispatcherRetentionPolicyCleaner,
        IOctopusFileSystem fileSystem,
        IThrottledClusterWideMutex throttledClusterWideMutex)
    {
        this.adHocActionDispatcherRetentionPolicyCleaner = adHocActionDispatcherRetentionPolicyCleaner;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.fileSystem = fileSystem;
    }

    public async Task<KnownExecutionError?> CleanDeploymentTarget(ExecutionsDeploymentTarget deploymentTarget, string retentionPolicySet, RetentionUnit retentionPeriodUnit, int retentionPeriodQuantityToKeep, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // cancellationToken goes to TryCatchAsync, and the dispatcher call uses the ct that
        // TryCatchAsync hands to the lambda rather than the outer token.
        return await KnownExecutionError.TryCatchAsync(async ct =>
        {
            await adHocActionDispatcherRetentionPolicyCleaner.CleanDeploymentTarget(deploymentTarget,
                retentionPolicySet,
                retentionPeriodUnit,
                retentionPeriodQuantityToKeep,
                taskLog,
                ct
            );
        }, cancellationToken);
    }

    public Result<List<JournalEntry>> GetAllOfflineDropJournalEntries(string? projectExecutionsDirectory, ITaskLog taskLog, CancellationToken mutexCancellationToken)
    {
        return Result<List<JournalEntry>>.Create(() =>
        {
            // A new journal is built on each call, so nothing is cached between reads; the file
            // system, mutex and directory are its only inputs.
            var journal = new DeploymentJournal(fileSystem, throttledClusterWideMutex, projectExecutionsDirectory);
            return journal.GetAllJournalEntries(taskLog, mutexCancellationToken);
        });
    }

    public void DeleteOfflineDropLocation(string droppedTo, ITaskLog taskLog)
    {
        // A missing directory is a silent no-op with nothing written to the task log.
        if (!fileSystem.DirectoryExists(droppedTo))
            return;

        taskLog.InfoFormat("Removing directory '{0}'", droppedTo);

        try
        {
            fileSystem.DeleteDirectory(droppedTo, DeletionOptions.TryThreeTimesIgnoreFailure);
        }
        catch (Exception ex)
        {
            // Exceptions are logged at info level and swallowed, so a folder that cannot be
            // deleted never turns into an error for the caller.
            taskLog.InfoFormat("Could not delete directory '{0}' because some files could not be deleted: {1}", droppedTo, ex.Message);
        }

    }

    public KnownExecutionError? RemoveOfflineDropJournalEntries(List<string> deploymentIdsToDelete, string? projectExecutionsDirectory, ITaskLog taskLog, CancellationToken operationCancellationToken)
    {
        return KnownExecutionError.TryCatch(() =>
        {
            // This is built the same way as in GetAllOfflineDropJournalEntries, so a removal and a
            // read given the same projectExecutionsDirectory work on the same journal location
            // under the same mutex.
            var journal = new DeploymentJournal(fileSystem, throttledClusterWideMutex, projectExecutionsDirectory);
            journal.RemoveJournalEntries(deploymentIdsToDelete, taskLog, operationCancellationToken);
        });
    }
}
