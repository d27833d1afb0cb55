/*
 * Processes event notifications as the Subscription task for each enabled event-type subscription,
 * handing each one to the notification creator with the run's processing date and event id limit.
 * The subscriptions are loaded in a single transaction and processed one at a time.
 */
using System;
using System.Threading;
using Nevermore;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Resources;
using CalvaDor.Schedules.EventNotifications;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Subscriptions
{
    [TaskController("Subscription", typeof(ProcessSubscriptionsTaskArguments))]
    public class ProcessSubscriptionsTaskController : ITaskController
    {
        readonly ILogWithContext log = Log.Octopus();

        private readonly ProcessSubscriptionsTaskArguments arguments;
        private readonly IRelationalStore store;
        private readonly ITaskContext taskContext;
        private readonly INotificationCreator notificationCreator;

        public ProcessSubscriptionsTaskController(ProcessSubscriptionsTaskArguments arguments, 
            IRelationalStore store, 
            ITaskContext taskContext,
            INotificationCreator notificationCreator)
        {
            this.arguments = arguments;
            this.store = store;
            this.taskContext = taskContext;
            this.notificationCreator = notificationCreator;
        }

        public void Execute()
        {
            ProcessSubscriptions();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        private void ProcessSubscriptions()
        {
            // Zero is treated as missing arguments: the error is logged and the task returns
            // without processing anything or throwing.
            if (arguments.UpToEventAutoId == 0)
            {
                log.Error("Missing expected arguments for subscriptions processing.");
                return;
            }

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessSubscriptions"))
            {
                // Only rows whose Type equals the Event name and whose IsDisabled is 0 are loaded,
                // all of them before any is processed.
                var subscriptions = transaction.Query<Subscription>()
                    .Where("[Type] = @eventType AND [IsDisabled] = 0")
                    .Parameter("eventType", SubscriptionType.Event.ToString())
                    .ToList();

                foreach (var subscription in subscriptions)
                {
                    // Cancellation is checked before each subscription, not during one.
                    taskContext.EnsureNotCanceled();
                    try
                    {
                        notificationCreator.ProcessEventNotifications(taskContext, subscription, arguments.ProcessingDate, arguments.UpToEventAutoId);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged with the subscription's name and the loop moves on,
                        // so one failing subscription does not keep the rest from being processed.
                        log.Error(ex, $"Failed to send event notification for subscription '{subscription.Name}'.");
                    }
                }
            }
        }
    }
}
