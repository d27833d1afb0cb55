/*
 * Queues subscription processing for every space with enabled event subscriptions, unless a task
 * named like "Subscription" is already executing, queued or cancelling in any space partition.
 * Trigger captures one processing time and one event auto-id ceiling, then hands each space's
 * subscriptions to an IProcessSubscriptions resolved inside that space's context. Every space in a
 * run gets the same time and ceiling, so all of them work against the same snapshot of events.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Schedules
{
    public class ProcessSubscriptions : IScheduledTask
    {
        public const string LogCorrelationId = "ScheduledTasks_ProcessSubscriptions";
        readonly ILogWithContext log;
        readonly LogContext taskLogContext;
        readonly IOctopusRelationalStore store;
        readonly IClock clock;
        readonly IEventStore eventStore;
        readonly ISpaceContextSwitcher spaceContextSwitcher;

        public ProcessSubscriptions(
            IOctopusRelationalStore store,
            IClock clock,
            ILogWithContext log, IEventStore eventStore,
            ISpaceContextSwitcher spaceContextSwitcher)
        {
            this.store = store;
            this.clock = clock;
            this.log = log;
            taskLogContext = new LogContext(LogCorrelationId);
            this.eventStore = eventStore;
            this.spaceContextSwitcher = spaceContextSwitcher;
        }

        public void Trigger()
        {
            // Read once, before any query, so each space group receives an identical timestamp
            // even if the per-space processing takes a while.
            var processingDate = clock.GetUtcTime();
            using (log.WithinBlock(taskLogContext))
            using (var session = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessSubscriptions"))
            {
                var queryExecutor = session.AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions());

                // The search runs across all space partitions, so a subscription task running in
                // any one space suppresses this run for every space; the next scheduled trigger
                // retries.
                if (queryExecutor
                    .Query<ServerTask>()
                    .Where("Name", UnarySqlOperand.Like, "Subscription")
                    .Where("State", ArraySqlOperand.In, new[] { TaskState.Executing.ToString(), TaskState.Queued.ToString(), TaskState.Cancelling.ToString() })
                    .Any()
                )
                {
                    log.Verbose("Subscriptions are currently being processed by an existing task.");
                    return;
                }

                //This is generally going to be the current state at the start of the task
                //but if another autoid somehow got in there we ignore that so we don't go off down an endless rabbit hole
                var upToEventAutoId = eventStore.GetCurrentAutoId(queryExecutor);

                // Only enabled subscriptions of the Event type are loaded. They are grouped by
                // SpaceId so each space can be processed in its own context; a space with no
                // enabled subscriptions produces no group and is skipped.
                var enabledSubscriptionsGroupedBySpace = queryExecutor.Query<Core.Model.Subscriptions.Subscription>()
                    .Where("[Type] = @eventType AND [IsDisabled] = 0")
                    .Parameter("eventType", SubscriptionType.Event.ToString())
                    .ToList()
                    .GroupBy(subscription => subscription.SpaceId).ToList();

                foreach (var spaceSubscriptions in enabledSubscriptionsGroupedBySpace)
                {
                    // The switcher is given the specific space plus the system partition, so the
                    // resolved IProcessSubscriptions can see that space's data and system-wide
                    // data.
                    spaceContextSwitcher.PerformInSpaceContext(SpacePartitionsDefinition.SpecificSpaceAndSystem(spaceSubscriptions.Key), (IProcessSubscriptions processSubscriptionsInSpace) => { processSubscriptionsInSpace.ProcessSubscriptions(spaceSubscriptions.ToList(), processingDate,upToEventAutoId); });
                }
            }
        }
    }
}
