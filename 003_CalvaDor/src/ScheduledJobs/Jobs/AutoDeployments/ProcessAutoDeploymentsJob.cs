/*
 * Scheduled job that turns newly stored events into auto-deployments and reschedules itself 30
 * seconds ahead. Each run opens a task log under a fixed correlation ID. In one unit of work, it
 * then compares the event store's current auto ID with the last auto ID recorded in the singleton
 * ScheduleConfiguration. If they differ, every event processor handles the range between them and
 * the new auto ID is saved. Only then is the auto-deploy queue read and processed, outside that
 * unit of work. The log's file writer is released after every run, including failed ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Schedules;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Logging;
using Octopus.Time;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class ProcessAutoDeploymentsJob : IOnePerClusterJob
    {
        /// <summary>
        /// The task log created in Trigger and the writer disposed in its finally block both use
        /// this ID, so both refer to the same log.
        /// </summary>
        public static CorrelationId LogCorrelationId = "ScheduledTasks_ProcessAutoDeployments".ToCorrelationId();

        private readonly IRawEventStore eventStore;
        private readonly IReadOnlyList<IProcessEvents> autoDeployProcessors;
        private readonly IAutoDeployQueueReader autoDeployQueueReader;
        private readonly ITaskLogFactory taskLogFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IFileBasedWriterLock fileBasedWriterLock;
        private readonly IClock clock;

        public ProcessAutoDeploymentsJob(IRawEventStore eventStore,
            IReadOnlyList<IProcessEvents> autoDeployProcessors,
            IAutoDeployQueueReader autoDeployQueueReader,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IFileBasedWriterLock fileBasedWriterLock,
            IClock clock)
        {
            this.eventStore = eventStore;
            this.autoDeployProcessors = autoDeployProcessors;
            this.autoDeployQueueReader = autoDeployQueueReader;
            this.taskLogFactory = taskLogFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.fileBasedWriterLock = fileBasedWriterLock;
            this.clock = clock;
        }

        public DateTimeOffset GetNextRunTime()
        {
            // The next run is 30 seconds after the clock's current local time; for example, a run
            // at 12:00:00 schedules the next one for 12:00:30.
            return clock.GetLocalTime().AddSeconds(30);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(LogCorrelationId);
            try
            {
                await ProcessAutoDeployments(cancellationToken, taskLog);
            }
            finally
            {
                // Placed in finally so the log writer for this correlation ID is disposed even
                // when processing throws or is cancelled.
                fileBasedWriterLock.DisposeExistingWriter(LogCorrelationId);
            }
        }

        async Task ProcessAutoDeployments(CancellationToken cancellationToken, ITaskLog taskLog)
        {
            var shouldContinue = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, bool>(async (queryExecutor, ct) =>
                {
                    var scheduleConfiguration = await queryExecutor.LoadRequiredAsync<ScheduleConfiguration>(
                        ScheduleConfiguration.SingletonId, ct);

                    var upToEventAutoId = eventStore.GetCurrentAutoId(queryExecutor.DbContext);
                    var lastPassEventAutoId = scheduleConfiguration.AutoDeployLastProcessedEventAutoId;

                    // Equal IDs mean no events have been stored since the last pass, so nothing is
                    // processed and false keeps the queue from being read.
                    if (upToEventAutoId != lastPassEventAutoId)
                    {
                        var stopWatch = System.Diagnostics.Stopwatch.StartNew();
                        taskLog.Verbose($"Processing event block {lastPassEventAutoId} to {upToEventAutoId}");
                        stopWatch.Stop();
                        
                        var minutesSincePassStartedProcessing = stopWatch.Elapsed.Minutes;
                        if (minutesSincePassStartedProcessing >= 10)
                        {
                            taskLog.Warn($"The auto-deploy process triggered {minutesSincePassStartedProcessing} ago, this shouldn't happen and may result in an incorrect release to be deployed to a machine. Please contact support@welledor.com to resolve this issue.");
                            return false;
                        }
                        
                        // Processors run in list order, and each gets the same range, for example
                        // 100 to 120. The saved ID only advances after all of them finish without
                        // throwing.
                        foreach (var processor in autoDeployProcessors)
                            await processor.ProcessEvents(lastPassEventAutoId, upToEventAutoId, taskLog, ct);

                        // The saved upToEventAutoId becomes the lower bound of the next pass's
                        // range, and it is written in the same unit of work as the processing.
                        scheduleConfiguration.AutoDeployLastProcessedEventAutoId = upToEventAutoId;
                        queryExecutor.Update(scheduleConfiguration);
                        return true;
                    }

                    return false;
                }, cancellationToken, "ProcessAutoDeployments");

            // The queue is read only when this pass handled a new block of events.
            if (shouldContinue)
                await autoDeployQueueReader.ReadAndProcessFromQueue(taskLog, cancellationToken);
        }
    }
}
