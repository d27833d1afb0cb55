/*
 * Scheduled job that keeps event retention runs queued. Each Trigger looks up the most recently
 * modified completed or in-progress run. It then queues a new run, leaves a running one alone, or
 * waits until the completed run's NextRunTime. Trigger also sets nextPollInterval, which
 * GetNextRunTime adds to the current time, so GetNextRunTime reflects the last Trigger.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.EventRetentionRun;
using Octopus.Core.EventRetention.MessageContracts;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Persistence;
using Octopus.Core.Configuration;
using Serilog;

namespace Octopus.Core.EventRetention
{
    public class QueueEventRetentionRun : IOnePerClusterJob
    {
        readonly IDocumentStore<EventRetentionRun, EventRetentionRunId> eventRetentionRunDocumentStore;
        readonly IEventRetentionConfigurationStore configurationStore;
        readonly ILogger logger;
        readonly TimeProvider timeProvider;
        /// <summary>
        /// This is zero until the first Trigger, so before then GetNextRunTime returns the current
        /// time.
        /// </summary>
        TimeSpan nextPollInterval;

        public QueueEventRetentionRun(IDocumentStore<EventRetentionRun, EventRetentionRunId> eventRetentionRunDocumentStore,
            IEventRetentionConfigurationStore configurationStore, ILogger logger, TimeProvider timeProvider)
        {
            this.eventRetentionRunDocumentStore = eventRetentionRunDocumentStore;
            this.configurationStore = configurationStore;
            this.logger = logger;
            this.timeProvider = timeProvider;
        }

        public DateTimeOffset GetNextRunTime()
        {
            return timeProvider.GetUtcNow().Add(nextPollInterval);
        }

        public async Task Trigger(CancellationToken cancellationToken)
        {
            if (configurationStore.IsDisabled)
            {
                nextPollInterval = configurationStore.IdleDelay;
                return;
            }

            // This is the default wait after queuing a run or finding one in progress; only the
            // completed-run branch below replaces it.
            nextPollInterval = configurationStore.BetweenExportBatchDelay;

            // Runs in any other state are ignored, so only a completed or in-progress run can hold
            // back a new one.
            var latestEventRetentionRun = await (from erRun in eventRetentionRunDocumentStore.Query()
                                                 where erRun.BusinessProcessState == BusinessProcessState.Completed ||
                                                       erRun.BusinessProcessState == BusinessProcessState.InProgress
                                                 orderby erRun.LastModified descending
                                                 select erRun)
                .FirstOrDefaultAsync(cancellationToken);

            if (latestEventRetentionRun == null)
            {
                await QueueNewEventRetentionRun(cancellationToken);
                return;
            }

            if (latestEventRetentionRun.BusinessProcessState == BusinessProcessState.InProgress)
                return;

            var now = timeProvider.GetUtcNow();
            // Example: a completed run with NextRunTime 10:30, checked at 10:00, sets the poll
            // interval to 30 minutes; checked at 10:30 or later, a new run is queued.
            if (latestEventRetentionRun.NextRunTime <= now)
            {
                // Queuing comes before removal, so if adding the new run fails, the completed run
                // stays and the next Trigger tries again.
                await QueueNewEventRetentionRun(cancellationToken);
                // The latest completed run is removed once a new run has been queued.
                await eventRetentionRunDocumentStore.Remove(latestEventRetentionRun, cancellationToken, true);
            }
            else
                nextPollInterval = latestEventRetentionRun.NextRunTime.Subtract(now);
        }

        async Task QueueNewEventRetentionRun(CancellationToken cancellationToken)
        {
            logger.Verbose("Queuing event retention run");
            var eventRetentionRun = new EventRetentionRun(await eventRetentionRunDocumentStore.AllocateId(cancellationToken));
            await eventRetentionRunDocumentStore.Add(eventRetentionRun, cancellationToken);
        }
    }
}
