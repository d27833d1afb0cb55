/*
 * Runs the scheduled external-feed-trigger pass across every space inside one system-scoped unit
 * of work. Space ids are read in name order, and a FeedTriggerExecutor is run in each space's
 * context one space at a time, with all of them sharing a single stats object. Once every space
 * has been processed, the totals are written to the current task log and attached to the timed
 * operation. Stats are therefore only reported after all spaces have run, and they cover every
 * space.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using ILogger = Serilog.ILogger;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    /// <summary>
    /// Registers this controller under the task name "ProcessExternalFeedTriggers", with
    /// ProcessExternalFeedTriggersTaskArguments as its argument type.
    /// </summary>
    [TaskController("ProcessExternalFeedTriggers", typeof(ProcessExternalFeedTriggersTaskArguments))]
    class ProcessExternalFeedTriggersTaskController : ITaskController
    {
        readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly ILogger logger;

        public ProcessExternalFeedTriggersTaskController(ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
            ISpaceContextSwitcher spaceContextSwitcher,
            ILogger logger)
        {
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.logger = logger;
        }

        public async Task Execute(CancellationToken taskCancellationToken)
        {
            await systemScopedUnitOfWorkExecutorProvider.GetExecutor().Execute<Octopus.Core.Persistence.IReadOnlyDocumentStore<Space, string>, ITaskLogStackFactory>(async (store, taskLogStackFactory, unitOfWorkCancellationToken) =>
            {
                using var op = logger.BeginTimedOperation("Process external feed triggers");

                // Only ids are queried, ordered by name, so spaces are processed in a stable
                // alphabetical order; each id is converted to a space id type.
                var spaceIds = (await store.Query()
                        .OrderBy(space => space.Name)
                        .Select(space => space.Id).ToListAsync(unitOfWorkCancellationToken))
                    .Select(id => id.ToSpaceId())
                    .ToList();

                // Shared by every space's executor, which adds its counts to it.
                var executionStats = new FeedTriggerExecutionStats();

                foreach (var spaceId in spaceIds)
                {
                    // Each space runs in a context that spans that space's partition plus the
                    // system partition, and the spaces run one after another because each call is
                    // awaited.
                    await spaceContextSwitcher.PerformInSpaceContext<FeedTriggerExecutor>(
                        SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem(),
                        async (feedTriggerExecutor, spaceContextCancellationToken) =>
                        {
                            await feedTriggerExecutor.Execute(executionStats, spaceContextCancellationToken);
                        },
                        unitOfWorkCancellationToken);
                }

                // Logs to whichever task log is on top of the stack at this point.
                LogExecutionStats(taskLogStackFactory.PeekTaskLog(), executionStats);

                // The same totals, plus the number of spaces, are attached as properties to the
                // timed operation's completion entry.
                op.Complete(l => l
                    .ForContext("SpacesCount", spaceIds.Count)
                    .ForContext("AllFeedFilterProjectTriggersCount", executionStats.AllFeedFilterProjectTriggersCount)
                    .ForContext("EnabledFeedFilterProjectTriggersCount", executionStats.EnabledFeedFilterProjectTriggersCount)
                    .ForContext("CreatedReleasesCount", executionStats.CreatedReleasesCount)
                    .ForContext("TriggersWithNoPackageReferences", executionStats.TriggersWithNoPackageReferences)
                    .ForContext("ReleaseCreationFailureCount)", executionStats.ReleaseCreationFailureCount));
            }, taskCancellationToken);
        }

        static void LogExecutionStats(ILog log, FeedTriggerExecutionStats executionStats)
        {
            string AllExternalFeedTriggersCount() => "external feed trigger".QuantityString(executionStats.AllFeedFilterProjectTriggersCount);
            string EnabledExternalFeedTriggerCount() => "external feed trigger".QuantityString(executionStats.EnabledFeedFilterProjectTriggersCount);
            // The verb agrees with the enabled count, e.g. a count of 1 gives "is enabled" and a
            // count of 0 or 3 gives "are enabled".
            string Are() => executionStats.EnabledFeedFilterProjectTriggersCount == 1 ? "is" : "are";
            string CreatedReleaseCount() => "release".QuantityString(executionStats.CreatedReleasesCount);
            string TriggersWithoutPackageReferencesCount() => "external feed trigger".QuantityString(executionStats.TriggersWithNoPackageReferences);
            string FailedReleaseCreationCount() => "release".QuantityString(executionStats.ReleaseCreationFailureCount);

            // The found, enabled and created lines are always logged, even when the counts are
            // zero.
            log.Info("Found " + AllExternalFeedTriggersCount() + " across all spaces.");
            log.Info(EnabledExternalFeedTriggerCount() + " " + Are() + " enabled.");
            log.Info("Created " + CreatedReleaseCount() + ".");

            // Warns only when at least one trigger references no packages.
            if (executionStats.TriggersWithNoPackageReferences > 0)
            {
                log.Warn("Found " + TriggersWithoutPackageReferencesCount() + " without any packages referenced.");
            }

            // Logs an error only when at least one release creation failed; the details are in the
            // per-trigger entries logged earlier.
            if (executionStats.ReleaseCreationFailureCount > 0)
            {
                log.Error("Failed to create " + FailedReleaseCreationCount() + ". See individual entries below for details.");
            }
        }
    }
}
