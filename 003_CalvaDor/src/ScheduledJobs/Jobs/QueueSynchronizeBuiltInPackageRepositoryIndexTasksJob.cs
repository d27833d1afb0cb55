/*
 * Queues one built-in package repository index sync task per eligible space, all inside a single
 * unit of work whose query executor and server task store are shared across the loop. Each space
 * is skipped if its task queue is stopped or it is private. Otherwise ShouldRun is checked in that
 * space's context, and then the task cleaner must report Clean for the sync task name. Only then
 * is a task added with a queue time five minutes ahead. The count of added tasks leaves the unit
 * of work, and a nonzero count pulses the server task queue.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs
{
    public class QueueSynchronizeBuiltInPackageRepositoryIndexTasksJob : IEveryNodeJob
    {
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IClock clock;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly ILogger logger;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public QueueSynchronizeBuiltInPackageRepositoryIndexTasksJob(
            IClock clock,
            ISpaceContextSwitcher spaceContextSwitcher,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IBuiltInPackageRepository builtInPackageRepository,
            IServerTaskFactory serverTaskFactory,
            ILogger logger,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.clock = clock;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.builtInPackageRepository = builtInPackageRepository;
            this.serverTaskFactory = serverTaskFactory;
            this.logger = logger;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Returns the largest representable DateTimeOffset, so this method reports no next run
        /// time that a clock can reach.
        /// </summary>
        public DateTimeOffset GetNextRunTime()
        {
            return DateTimeOffset.MaxValue;
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // The lambda returns the number of tasks added across all spaces, and that number
            // becomes serverTasksAdded; every addition happens in this one unit of work.
            var serverTasksAdded = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) =>
            {
                var total = 0;

                // All spaces are loaded into a list before any per-space check runs.
                var spaces = await queryExecutor.Query<Space>().ToListAsync(ct);

                foreach (var space in spaces)
                {
                    // Converted once and reused for logging and for both space-context calls
                    // below.
                    var spaceId = space.Id.ToSpaceId();

                    if (space.TaskQueueStopped)
                    {
                        logger.Information(
                            "Skipping scheduled task QueueSynchronizeBuiltInPackageRepositoryIndexTasksJob in Space '{SpaceName}' ({SpaceId}) as the Space task queue is stopped.",
                            space.Name,
                            spaceId);
                        continue;
                    }

                    if (space.IsPrivate)
                    {
                        logger.Information("Skipping scheduled task QueueSynchronizeBuiltInPackageRepositoryIndexTasksJob in Private Space {SpaceId}.",
                            spaceId);
                        continue;
                    }

                    // ShouldRun receives a space-scoped relational store, so the feed lookup and
                    // the recent-task query both read within this space's context.
                    var shouldRun = await spaceContextSwitcher.PerformInSpaceContext(spaceId, async (IOctopusRelationalStore spaceStore, CancellationToken ct2) =>
                    {
                        return await ShouldRun(spaceStore, space, ct2);
                    }, ct);

                    if (!shouldRun)
                    {
                        continue;
                    }

                    // Any result other than Clean means this space is not ready for a new sync
                    // task, so it is skipped.
                    var taskCleanerResult = await spaceContextSwitcher.PerformInSpaceContext(spaceId, async (IServerTaskCleaner cleaner, CancellationToken ct2) =>
                    {
                        return await cleaner.PerformCleanupAndCheckCompletion("SynchronizeBuiltInPackageRepositoryIndex", ct2);
                    }, ct);

                    if (taskCleanerResult != CleanupResult.Clean)
                        continue;

                    // The factory is given the current UTC time plus five minutes; for example, a
                    // run at 10:00 UTC passes 10:05.
                    var serverTask = await serverTaskFactory.SynchronizeBuiltInPackageRepository(spaceId, clock.GetUtcTime().AddMinutes(5), ct);
                    // Stored under this space with auditing off, and total grows only after the
                    // add has returned.
                    await serverTaskDocumentStore.ForSpace(space).WithoutAuditing().Add(serverTask, ct);
                    total++;
                }

                return total;
            }, cancellationToken, nameof(Trigger));

            // If any server tasks were added, pulse the ServerTaskQueue to have
            // the ServerTaskQueueWorker immediately process them instead of waiting
            // for the next poll cycle.
            if (serverTasksAdded > 0)
            {
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }

        /// <summary>
        /// Both checks read through one named transaction. The &amp;&amp; short-circuits, so the
        /// recent-task query runs only when sync is enabled. The using declaration disposes the
        /// transaction when the method returns.
        /// </summary>
        async Task<bool> ShouldRun(
            IOctopusRelationalStore spaceStore,
            Space space,
            CancellationToken cancellationToken
            )
        {
            using var spaceTransaction = await spaceStore.BeginTransactionAsync($"{nameof(QueueSynchronizeBuiltInPackageRepositoryIndexTasksJob)}.{nameof(ShouldRun)}", cancellationToken);

            // If sync is off, or we have queued something in the last hour
            // don't bother queuing a task - otherwise off we go!
            return await IsSynchronisationEnabled(space.Id.ToSpaceId(), spaceTransaction, cancellationToken) &&
                   !HasRecentlyBeenQueued(spaceTransaction);
        }

        /// <summary>
        /// Only an existing feed whose sync flag is false returns false; a null feed counts as
        /// enabled, so a space with no built-in feed still passes.
        /// </summary>
        async Task<bool> IsSynchronisationEnabled(SpaceId spaceId, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            // Get the built-in repo, and let the task pass silently if it's disabled
            var builtInFeed = await builtInPackageRepository.GetFeed(cancellationToken, queryExecutor);
            if (builtInFeed is not null && builtInFeed.IsBuiltInRepoSyncEnabled == false)
            {
                logger.Information("Octopus built-in repository for {SpaceId} has synchronization disabled.", spaceId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The task name compared here matches the name handed to the cleaner in Trigger. Any such
        /// task with a queue time later than one hour ago blocks queuing: at 12:00, a task queued
        /// at 11:30 gives true, one queued at 10:59 gives false.
        /// </summary>
        bool HasRecentlyBeenQueued(IOctopusQueryExecutor queryExecutor)
        {
            var anHourAgo = clock.GetUtcTime().AddHours(-1);
            var queuedTasksFromLastHour = queryExecutor.Query<ServerTask>()
                .Where(t => t.Name == "SynchronizeBuiltInPackageRepositoryIndex")
                .Where(t => t.QueueTime > anHourAgo)
                .Any();

            return queuedTasksFromLastHour;
        }
    }
}
