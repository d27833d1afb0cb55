/*
 * Once per cluster, queues a system integrity check task when the task cleaner reports no
 * outstanding task of that name. It uses the same cleanup-then-add pattern inside a single unit of
 * work. The boolean the unit of work returns decides whether the server task queue is pulsed
 * afterward.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;

namespace CalvaDor.ScheduledJobs.Jobs
{
    public class QueueSystemIntegrityCheckTaskJob : IOnePerClusterJob
    {
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly IServerTaskCleaner cleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public QueueSystemIntegrityCheckTaskJob(
            INextRunTimeCalculator nextRunTimeCalculator, 
            IServerTaskCleaner cleaner,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IServerTaskFactory serverTaskFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.serverTaskFactory = serverTaskFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }
        /// <summary>
        /// The cron string "1 * * *" and this job's offset entry are passed together, so the
        /// calculator works out the actual run time.
        /// </summary>
        public DateTimeOffset GetNextRunTime()
        {
            // Once a day, but we stagger it by a few minutes to avoid contention
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("1 * * *", NextRunTimeCalculator.Offset.QueueSystemIntegrityCheckTaskJob);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // If a new task was added, pulse the ServerTaskQueue so it can be processed immediately
            var addedTask = await unitOfWorkExecutor.Execute(async (IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) =>
            {
                // Any result other than Clean returns false from the unit of work, which also
                // suppresses the pulse below.
                var taskResult = await cleaner.PerformCleanupAndCheckCompletion("SystemIntegrityCheck", ct);

                // If there is an active (or queued) task then don't queue up another one
                if (taskResult != CleanupResult.Clean)
                    return false;

                // The task is created without a space argument and stored with auditing off and no
                // space scope.
                var task = await serverTaskFactory.CheckSystemIntegrity(ct);
                await serverTaskDocumentStore.WithoutAuditing()
                    .Add(task, ct);
                return true;
            }, cancellationToken, nameof(Trigger));

            // Pulsing only after a successful add avoids waking the queue worker when nothing new
            // was stored.
            if (addedTask)
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
