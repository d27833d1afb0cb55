/*
 * Once per cluster, applies enabled subscriptions to events, with the next run reported 30 seconds
 * ahead. Trigger creates a task log under a fixed correlation id, processes the subscriptions, and
 * releases the file-based writer for that id afterward even on failure. Processing reads the
 * last-processed event pointer and one UTC timestamp once and loads the enabled subscriptions. It
 * then groups them by space and hands each group to that space's IProcessSubscriptions with the
 * same pointer, timestamp and log.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Orchestration.Logging;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs.Subscriptions
{
    public class ProcessSubscriptionsJob : IOnePerClusterJob
    {
        /// <summary>
        /// Static and shared by the log created in Trigger and by the writer release in its finally
        /// block; both must use this same id.
        /// </summary>
        public static CorrelationId LogCorrelationId = "ScheduledTasks_ProcessSubscriptions".ToCorrelationId();
        readonly IClock clock;
        readonly IRawEventStore eventStore;
        readonly ISpaceContextSwitcher spaceContextSwitcher;
        readonly ITaskLogFactory taskLogFactory;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IFileBasedWriterLock fileBasedWriterLock;

        public ProcessSubscriptionsJob(
            IClock clock,
            IRawEventStore eventStore,
            ISpaceContextSwitcher spaceContextSwitcher,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IFileBasedWriterLock fileBasedWriterLock)
        {
            this.clock = clock;
            this.eventStore = eventStore;
            this.spaceContextSwitcher = spaceContextSwitcher;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.fileBasedWriterLock = fileBasedWriterLock;
        }

        /// <summary>
        /// The next run is 30 seconds after now in local time; a trigger at 14:00:00 reports
        /// 14:00:30.
        /// </summary>
        public DateTimeOffset GetNextRunTime()
        {
            // We run it every 30 seconds
            return clock.GetLocalTime().AddSeconds(30);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(LogCorrelationId);

            try
            {
                await ProcessSubscriptions(cancellationToken, taskLog);
            }
            finally
            {
                // Runs whether ProcessSubscriptions completes, throws or is cancelled, so the
                // writer for this correlation id is not left open between runs.
                fileBasedWriterLock.DisposeExistingWriter(LogCorrelationId);
            }
        }

        async Task ProcessSubscriptions(CancellationToken cancellationToken, ITaskLog taskLog)
        {
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                // The pointer is read once, before any space is processed, so every space group is
                // given the same UpToEventAutoId bound.
                var lastProcessedEvent = await eventStore.GetPointerCheckPoint(EventProcessingPointerCheckPoints.LastProcessedEvent, queryExecutor);
                var upToEventAutoId = lastProcessedEvent.UpToEventAutoId;
                // A single processing date is captured so all space groups in this run share one
                // timestamp.
                var processingDate = clock.GetUtcTime();
                var subscriptions = await queryExecutor.Query<Subscription>().Where(s => !s.IsDisabled).ToListAsync(ct);
                // With no enabled subscriptions the method logs verbosely and returns without
                // entering any space context.
                if (!subscriptions.Any())
                {
                    taskLog.Verbose("There are no enabled Subscriptions");
                    return;
                }
                // Grouping by SpaceId means subscriptions in Spaces-1, Spaces-1 and Spaces-2 cause
                // two context switches, the first with two subscriptions and the second with one.
                // Spaces are processed one after another.
                foreach (var spaceSubscriptions in subscriptions.GroupBy(x => x.SpaceId).ToList())
                {
                    await spaceContextSwitcher.PerformInSpaceContext(spaceSubscriptions.Key, async (IProcessSubscriptions processSubscriptionsInSpace, CancellationToken ct2) =>
                    {
                        // Each group is materialised into a list and handed over with the shared
                        // task log, so all spaces write to the same correlation id.
                        await processSubscriptionsInSpace.ProcessSubscriptions(spaceSubscriptions.ToList(), processingDate, upToEventAutoId, taskLog, ct2);
                    }, ct);
                }
            },
            cancellationToken,
            nameof(ProcessSubscriptions));
        }
    }
}
