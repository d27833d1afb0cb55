/*
 * Feeds newly recorded events to each auto-deploy processor and records how far it got. In one
 * transaction, it loads the singleton ScheduleConfiguration and compares the event store's current
 * auto id with AutoDeployLastProcessedEventAutoId. Otherwise every processor receives the same
 * range, from last processed to current, in list order. The stored marker is then moved to the
 * current id and committed.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Schedules;
using Octopus.Core.RelationalStorage;
using CalvaDor.Schedules.AutoDeployments;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules
{
    public class ProcessAutoDeployments : IScheduledTask
    {
        public const string LogCorrelationId = "ScheduledTasks_ProcessAutoDeployments";
        readonly IOctopusRelationalStore store;
        readonly ILogWithContext log;
        readonly LogContext taskLogContext;
        readonly IEventStore eventStore; 
        readonly IReadOnlyList<IProcessEvents> autoDeployProcessors;

        public ProcessAutoDeployments(
            IOctopusRelationalStore store,
            ILogWithContext log,
            IEventStore eventStore,
            IReadOnlyList<IProcessEvents> autoDeployProcessors)
        {
            this.store = store;
            this.log = log;
            this.taskLogContext = new LogContext(LogCorrelationId);
            this.eventStore = eventStore;
            this.autoDeployProcessors = autoDeployProcessors;
        }

        public void Trigger()
        {
            using (log.WithinBlock(taskLogContext))
            using (var connection = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessAutoDeployments"))
            {
                var scheduleConfiguration = connection.Load<ScheduleConfiguration>(ScheduleConfiguration.SingletonId);

                var currentAutoId = eventStore.GetCurrentAutoId(connection);
                var lastProcessedAutoId = scheduleConfiguration.AutoDeployLastProcessedEventAutoId;

                // Equal ids mean no events since the last run, so nothing is logged, processed or
                // updated.
                if (currentAutoId == lastProcessedAutoId)
                    return;

                log.Verbose($"Processing event block {lastProcessedAutoId} to {currentAutoId}");

                foreach (var autoDeployProcessor in autoDeployProcessors)
                {
                    autoDeployProcessor.ProcessEvents(lastProcessedAutoId, currentAutoId);
                }
                
                // The marker advances only after every processor returns; if one throws, Update
                // and Commit are not reached and the stored marker keeps its old value, so the
                // next run starts from the same point.
                scheduleConfiguration.AutoDeployLastProcessedEventAutoId = currentAutoId;

                connection.Update(scheduleConfiguration);
                connection.Commit();
            }
        }
    }
}
