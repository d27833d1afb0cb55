/*
 * Decides whether any of a batch of subscriptions has unsent event notifications and, if so,
 * queues one server task to send them instead of sending anything here. ProcessSubscriptions opens
 * one transaction that both helpers share. When no subscription has events past its last processed
 * auto ID, the email and webhook markers move up to upToEventAutoId. Otherwise the markers stay
 * put and a task carrying the processing date and upper event ID is inserted, committed and
 * signalled to the task queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Octopus.Core.Features.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions;
using Octopus.Shared.Diagnostics;
using Nevermore;

namespace CalvaDor.Schedules
{
    public class SubscriptionsProcessor : IProcessSubscriptions
    {
        readonly IAllSpacePartitions spacePartitions;
        readonly IOctopusRelationalStore store;
        readonly ILogWithContext log;
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;

        public SubscriptionsProcessor(IAllSpacePartitions spacePartitions, 
            IOctopusRelationalStore store,
            ILogWithContext log,
            IBlockingThreadCoordinator blockingThreadCoordinator)
        {
            this.spacePartitions = spacePartitions;
            this.store = store;
            this.log = log;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
        }

        /// <summary>
        /// The queued task takes its space ID from the first subscription, so the list is expected
        /// to share one space; an empty list finds no work and never reaches First().
        /// </summary>
        public void ProcessSubscriptions(
            List<Subscription> subscriptions,
            DateTimeOffset processingDate,
            long upToEventAutoId)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "ProcessSubscriptions"))
            {
                if (!IsWorkRequiredForSubscriptions(transaction, subscriptions, processingDate, upToEventAutoId))
                {
                    // This helper commits only if it changed a subscription; otherwise the
                    // transaction is disposed without a commit.
                    MarkSubscriptionsAsProcessed(transaction, subscriptions, processingDate, upToEventAutoId);
                    log.Info($"No notifications need to be sent at this time (upToEventAutoId:{upToEventAutoId}).");
                    return;
                }

                log.Info($"Notifications need to be sent for subscriptions. This work will now be added to the Octopus task queue to complete (upToEventAutoId:{upToEventAutoId}).");
                var task = new ServerTask(subscriptions.First().SpaceId, "Subscription", "Process subscriptions", DateTimeOffset.UtcNow, null);
                task.SetArguments(new ProcessSubscriptionsTaskArguments
                    {ProcessingDate = processingDate, UpToEventAutoId = upToEventAutoId});
                task.ConcurrencyTag = "Subscription";
                transaction.Insert(task);

                transaction.Commit();
                // Pulsed only after the commit, so anything woken on the ServerTaskQueue name can
                // already see the inserted task.
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
            }
        }

        /// <summary>
        /// Returns true at the first subscription with pending events, so later subscriptions are
        /// not checked once work is found.
        /// </summary>
        bool IsWorkRequiredForSubscriptions(IRelationalTransaction transaction, IEnumerable<Subscription> subscriptions,
                                            DateTimeOffset processingDate, long upToEventAutoId)
        {
            foreach (var subscription in subscriptions)
            {
                try
                {
                    if (subscription.AreEmailSubscriptionsDueToBeProcessed(processingDate))
                    {
                        // A null marker falls back to upToEventAutoId, so the range collapses to
                        // its upper end: a marker of 40 with upToEventAutoId 55 searches 40 to 55,
                        // while a null marker searches 55 to 55.
                        var lastProcessedEventAutoId = subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId ?? upToEventAutoId;
                        if (EventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, lastProcessedEventAutoId, upToEventAutoId).Any())
                        {
                            return true;
                        }
                    }

                    // Checked independently of the email branch, since a subscription may use
                    // email, webhook or both, each with its own marker.
                    if (subscription.IsWebhookConfigured)
                    {
                        var lastProcessedEventAutoId = subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId ?? upToEventAutoId;
                        if (EventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, lastProcessedEventAutoId, upToEventAutoId).Any())
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, $"Failed to process subscription '{subscription.Name}'.");
                    // A failure counts as work required, so the subscriptions go to the queued
                    // task rather than having their markers advanced past events that were never
                    // checked.
                    return true;
                }
            }

            return false;
        }

        void MarkSubscriptionsAsProcessed(IRelationalTransaction transaction, IEnumerable<Subscription> subscriptions,
                                          DateTimeOffset processingDate, long upToEventAutoId)
        {
            bool shouldCommit = false;
            foreach (var subscription in subscriptions)
            {
                try
                {
                    if (subscription.AreEmailSubscriptionsDueToBeProcessed(processingDate))
                    {
                        subscription.EventNotificationSubscription.EmailDigestLastProcessed = processingDate;
                        subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId = upToEventAutoId;
                        transaction.Update(subscription);
                        shouldCommit = true;
                    }

                    if (subscription.IsWebhookConfigured)
                    {
                        subscription.EventNotificationSubscription.WebhookLastProcessed = processingDate;
                        subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId = upToEventAutoId;
                        // When both branches apply, the same subscription is updated twice within
                        // the transaction.
                        transaction.Update(subscription);
                        shouldCommit = true;
                    }
                }
                catch (Exception ex)
                {
                    // The loop continues after logging, so one failing subscription does not stop
                    // the others from being marked.
                    log.Error(ex, $"Failed to determine work for subscription '{subscription.Name}'.");
                }
            }

            if (shouldCommit)
            {
                transaction.Commit();
            }
        }
    }
}
