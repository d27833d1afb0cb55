/*
 * Every minute, while the ArgoCD pull request wait feature toggle is enabled, finds pending
 * interruptions of the pull-request-completion type and queues at most one checking server task
 * per affected space on each run. Spaces whose task queue is stopped are skipped. So are spaces
 * that already have an unfinished task with the same built-in name, so repeated runs don't stack
 * duplicates. After each task is added the cleaner runs for that task name. Once the spaces are
 * handled, the server task queue coordinator is pulsed so the new work is picked up without
 * waiting.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Serilog;
using SpaceId = CalvaDor.MessageContracts.Features.Spaces.SpaceId;

namespace CalvaDor.ScheduledJobs.Jobs
{
    public class ProcessPendingPullRequestCompletionInterruptionsJob : IOnePerClusterJob, IRunnableJob
    {
        readonly IReadOnlyDocumentStore<Interruption, string> interruptionsDocumentStore;
        readonly IReadOnlyDocumentStore<Space, string> spaceStore;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly IServerTaskCleaner serverTaskCleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IClock clock;
        readonly ILogger logger;

        private readonly WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle;

        public ProcessPendingPullRequestCompletionInterruptionsJob(
            IReadOnlyDocumentStore<Interruption, string> interruptionsDocumentStore,
            IReadOnlyDocumentStore<Space, string> spaceStore,
            IServerTaskFactory serverTaskFactory,
            IDocumentStore<ServerTask, string> serverTaskStore,
            IServerTaskCleaner serverTaskCleaner,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IClock clock,
            ILogger logger,
            WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle)
        {
            this.waitForArgoCDPullRequestsFeatureToggle = waitForArgoCDPullRequestsFeatureToggle;
            this.interruptionsDocumentStore = interruptionsDocumentStore;
            this.spaceStore = spaceStore;
            this.serverTaskFactory = serverTaskFactory;
            this.serverTaskStore = serverTaskStore;
            this.serverTaskCleaner = serverTaskCleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.clock = clock;
            this.logger = logger;
        }

        public DateTimeOffset GetNextRunTime()
        {
            // Check every 1 minute for pending PR interruptions
            return clock.GetUtcTime().AddMinutes(1);
        }
        
        public async Task Trigger(CancellationToken cancellationToken)
        {
            // With the toggle off the whole run is a no-op, including the queue pulse at the end.
            if (!await waitForArgoCDPullRequestsFeatureToggle.IsEnabled(cancellationToken)) return;

            // Query all Waiting interruptions with ObjectStatusType.PullRequestCompletion
            var rows = await interruptionsDocumentStore.Query()
                .Where(i => i.Status == InterruptionStatus.Pending &&
                            i.Type == InterruptionType.PullRequestCompletion)
                .Select(i => new Row(i.Id, i.SpaceId))
                .ToListAsync(cancellationToken);

            // No pending interruptions means no space lookup, no tasks and no pulse for this run.
            if (rows.None())
                return;

            // Set of the spaces that have pending rows, e.g. rows in spaces A, A, B give {A, B},
            // used to limit which spaces are loaded.
            var interruptionSpaceIds = rows
                .Select(i => i.SpaceId)
                .Distinct()
                .ToHashSet();

            // Only spaces whose id is in that set are loaded; a row whose space id matches no
            // loaded space gets no task.
            var spaces = await spaceStore
                .WithFullTableCache(predicate: s => interruptionSpaceIds.Contains(s.Id.ToSpaceId()))
                .Query()
                .ToListAsync(cancellationToken);

            foreach (var space in spaces)
            {
                var spaceId = space.Id.ToSpaceId();

                // Interruptions in a stopped space stay pending and are found again by the status
                // query on later runs once the queue resumes.
                if (space.TaskQueueStopped)
                {
                    logger.Information("Skipping scheduled task {ScheduledTask} in Space {Space} ({SpaceId}) as the Space task queue is stopped.",
                        "CheckPendingPullRequestCompletionInterruptions",
                        space.Name,
                        space.Id);
                    continue;
                }

                // Check if there's already a task in queue/executing for this space
                if (await AnyIncompleteExistingServerTasks(spaceId, cancellationToken))
                {
                    logger.Verbose("A {TaskName} task is already in queue/executing for Space {Space} ({SpaceId}); no new task created",
                        "CheckPendingPullRequestCompletionInterruptions",
                        space.Name,
                        spaceId);
                    continue;
                }

                // Create task and add to queue for this space
                var interruptionIds = rows
                    .Where(i => i.SpaceId == spaceId)
                    .Select(i => i.InterruptionId.ToInterruptionId())
                    .ToList();

                // The task gets only this space's interruption ids, e.g. rows (i1, A), (i2, B),
                // (i3, A) give [i1, i3] for space A.
                var serverTask = await serverTaskFactory.CheckPendingPullRequestCompletionInterruptions(
                    spaceId,
                    interruptionIds,
                    cancellationToken);

                await serverTaskStore.WithoutAuditing("We don't want to audit adding scheduled, periodic server tasks")
                    .Add(serverTask, cancellationToken);
                // Cleanup is keyed by the same name as the task just added.
                await serverTaskCleaner.PerformCleanup("CheckPendingPullRequestCompletionInterruptions", cancellationToken);
            }

            // Notify blocking thread coordinator that there's work for server task queues
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        /// <summary>
        /// Treats any state whose numeric value is below Failed as unfinished, so the order of the
        /// enum decides which states block a new task; the match is also limited to this task name
        /// and space.
        /// </summary>
        private async Task<bool> AnyIncompleteExistingServerTasks(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var any = await serverTaskStore.Query()
                .Where(t =>
                    (int)t.State < (int)ServerTaskState.Failed &&
                    t.Name == BuiltInTasks.CheckPendingPullRequestCompletionInterruptions.Name &&
                    t.SpaceId == spaceId)
                .AnyAsync(cancellationToken);
            return any;
        }

        /// <summary>
        /// Carries only the interruption id and its space, which is all the job uses from each
        /// pending interruption.
        /// </summary>
        private record Row(string InterruptionId, SpaceId SpaceId);
    }
}
