/*
 * Deletes old finished server tasks of one name according to the stored retention settings, and
 * reports whether a new task of that name may start. PerformCleanup reads the day and count limits
 * and deletes the matching tasks inside one unit of work. PerformCleanupAndCheckCompletion runs
 * that cleanup first. In a second unit of work it then checks for tasks still running and for one
 * that finished within the last minute, in that order, and returns a CleanupResult.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    public partial class ServerTaskCleaner : IServerTaskCleaner
    {
        /// <summary>
        /// Only tasks in these final states are ever deleted. Tasks in any other state are left
        /// alone whatever their age.
        /// </summary>
        public static readonly ServerTaskState[] CompletedTaskStates = {
            ServerTaskState.Success,
            ServerTaskState.Failed,
            ServerTaskState.Canceled
        };
        private readonly ILogger logger;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IServerTaskRetentionConfigurationProvider retentionConfigurationProvider;
        private readonly IClock clock;

        public ServerTaskCleaner(
            ILogger logger,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IServerTaskRetentionConfigurationProvider retentionConfigurationProvider,
            IClock clock)
        {
            this.logger = logger;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.retentionConfigurationProvider = retentionConfigurationProvider;
            this.clock = clock;
        }
        /// <summary>
        /// Only concurrency conflicts are swallowed. Any other exception from loading, querying or
        /// deleting propagates to the caller.
        /// </summary>
        public async Task PerformCleanup(string taskName, CancellationToken cancellationToken)
        {
            try
            {
                await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>>(async (serverTaskDocumentStore, ct) =>
                {
                    var retentionConfiguration = await retentionConfigurationProvider.GetConfiguration(ct);

                    // The cutoff is the current UTC time minus the configured day count. Example:
                    // with 30 days, a task queued 31 days ago qualifies and one queued 29 days ago
                    // does not.
                    var deleteAfter = clock.GetUtcTime().AddDays(-retentionConfiguration.NumberOfDaysToKeep);
                    var toKeep = retentionConfiguration.NumberToKeep;
                    logger.Verbose("Cleaning up {TaskName} tasks. Deleting those older than {DeleteAfter}, and keeping the latest {Keep}", taskName, deleteAfter, toKeep);

                    // Skip applies after sorting newest first, so the NumberToKeep newest tasks
                    // past the cutoff survive. Example: with 25 old completed tasks and
                    // NumberToKeep of 10, the 10 most recent stay and 15 are deleted. Tasks newer
                    // than the cutoff never count toward the 10.
                    var serverTaskResults = await serverTaskDocumentStore.AsUserWithAllPermissions().Query()
                        .Where(t => t.Name == taskName)
                        .Where(t => CompletedTaskStates.Contains(t.State))
                        .Where(t => t.QueueTime < deleteAfter)
                        .OrderByDescending(t => t.QueueTime)
                        .Skip(toKeep)
                        .ToArrayAsync(ct);

                    var serverTasksToRemove = serverTaskResults.Select(x => x.Id).ToArray();
                    // Nothing is deleted or logged when every candidate was kept.
                    if (serverTasksToRemove.Length > 0)
                    {
                        await serverTaskDocumentStore.DeleteByIds(serverTasksToRemove, ct);

                        logger.Verbose(messageTemplate: "Deleting {Count} rows from the ServerTask table, containing {TaskName} tasks. They completed before {CompletedBeforeDate} keeping the {Keep} most recent", serverTasksToRemove.Length, taskName, deleteAfter, toKeep);
                    }
                }, cancellationToken, "PerformCleanup");
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException ex)
            {
                // Concurrent deletion by multiple nodes is acceptable - cleanup is idempotent
                // and the goal is simply to ensure old tasks get removed. Another node will handle it.
                logger.Verbose(ex, "Concurrent deletion detected during {TaskName} task cleanup. This is expected when multiple cleanup operations run simultaneously.", taskName);
            }
        }

        /// <summary>
        /// The cleanup runs to completion before the checks, so the result describes the store
        /// after old tasks are removed.
        /// </summary>
        public async Task<CleanupResult> PerformCleanupAndCheckCompletion(string taskName, CancellationToken cancellationToken)
        {
            await PerformCleanup(taskName, cancellationToken);

            return await unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>, CleanupResult>(async (serverTaskDocumentStore, ct) =>
            {
                var unfinishedTasks = HasOutstandingTasks(serverTaskDocumentStore.AsUserWithAllPermissions(), taskName);
                // A task still running takes precedence over the recent-finish check.
                if (unfinishedTasks)
                {
                    logger.Warning(messageTemplate: "Outstanding {TaskName} tasks were not completed before the next task was due to be scheduled. " +
                                                    "If this error persists, check the Tasks tab for any running {TaskNameCheck} tasks, and cancel them manually.", taskName, taskName);
                    return CleanupResult.OutstandingTasksAreStillRunning;
                }

                // This picks the most recently queued task of that name in any state, without
                // filtering to completed states.
                var lastCompleted = await serverTaskDocumentStore.AsUserWithAllPermissions().Query()
                    .Where(t => t.Name == taskName)
                    .OrderByDescending(t => t.QueueTime)
                    .FirstOrDefaultAsync(ct);
                // Having no task of this name at all counts as clean.
                if (lastCompleted == null)
                {
                    return CleanupResult.Clean;
                }

                if (FinishedRecently(lastCompleted))
                {
                    logger.Information(messageTemplate: "The last {TaskName} task finished only recently; waiting a little while before running again.", taskName);
                    return CleanupResult.LastTaskFinishedOnlyRecently;
                }

                return CleanupResult.Clean;
            }, cancellationToken, "PerformCleanupAndCheckCompletion");
        }

        /// <summary>
        /// True while any task named taskName is still queued or executing.
        /// </summary>
        static bool HasOutstandingTasks(IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore, string taskName)
        {
            var runningStates = ServerTask.RunningStates;
            return serverTaskDocumentStore.Query()
                .Where(t => t.Name == taskName)
                .Any(t => runningStates.Contains(t.State));
        }

        /// <summary>
        /// Example: a task completed 30 seconds ago gives true and one completed 90 seconds ago
        /// gives false. A task without a CompletedTime is measured from its QueueTime instead.
        /// </summary>
        bool FinishedRecently(ServerTask lastCompleted)
        {
            var now = clock.GetUtcTime();
            var completedTime = lastCompleted.CompletedTime ?? lastCompleted.QueueTime;
            return now.Subtract(completedTime) < TimeSpan.FromMinutes(1);
        }
    }
}
