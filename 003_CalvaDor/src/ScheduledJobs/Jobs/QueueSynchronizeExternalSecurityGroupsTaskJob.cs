/*
 * Once per cluster, queues at most one external security group sync task, and only when at least
 * one external group retriever is registered. Inside one unit of work, the cleaner must report
 * Clean for the task name before the factory's task is stored with auditing off. The unit of work
 * returns whether a task was added, and the server task queue is pulsed only in that case.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Authentication.Extensions;

namespace CalvaDor.ScheduledJobs.Jobs
{
    public class QueueSynchronizeExternalSecurityGroupsTaskJob : IOnePerClusterJob
    {
        readonly IEnumerable<IExternalGroupRetriever> externalGroupRetrievers;
        readonly IServerTaskCleaner cleaner;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly INextRunTimeCalculator nextRunTimeCalculator;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public QueueSynchronizeExternalSecurityGroupsTaskJob(
            IEnumerable<IExternalGroupRetriever> externalGroupRetrievers,
            IServerTaskCleaner cleaner,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            INextRunTimeCalculator nextRunTimeCalculator,
            IServerTaskFactory serverTaskFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.externalGroupRetrievers = externalGroupRetrievers;
            this.cleaner = cleaner;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.nextRunTimeCalculator = nextRunTimeCalculator;
            this.serverTaskFactory = serverTaskFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// The cron string and this job's offset entry are both handed to the calculator, which
        /// derives the next run time from them.
        /// </summary>
        public DateTimeOffset GetNextRunTime()
        {
            // Stagger it by a few minutes to avoid contention with other jobs
            return nextRunTimeCalculator.GetNextBasedOnCronWithConstantRandomMinutes("*/1 * * *", NextRunTimeCalculator.Offset.QueueSynchronizeExternalSecurityGroupsTaskJob);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // An empty set of registered retrievers makes the job return before any unit of work
            // is opened, so no cleanup runs either.
            if (externalGroupRetrievers.None())
            {
                // No external group retrievers registered, nothing to do.
                return;
            }

            // If a new task was added, pulse the ServerTaskQueue so it can be processed immediately
            var addedTask = await unitOfWorkExecutor.Execute(async (IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) =>
            {
                // The cleanup check and the later add run in the same unit of work, so both act on
                // the same persistence scope.
                var taskResult = await cleaner.PerformCleanupAndCheckCompletion("SynchronizeExternalSecurityGroupsForUsers", ct);

                // If there is an active (or queued) task then don't queue up another one
                if (taskResult != CleanupResult.Clean)
                    return false;

                // Neither the factory call nor the store is scoped to a space; the store is used
                // without ForSpace.
                var task = await serverTaskFactory.SynchronizeExternalSecurityGroups(ct);
                await serverTaskDocumentStore.WithoutAuditing().Add(task, ct);
                return true;
            }, cancellationToken, nameof(Trigger));

            // The pulse happens only after Execute has returned, so it follows the completed unit
            // of work rather than running inside it.
            if (addedTask)
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
