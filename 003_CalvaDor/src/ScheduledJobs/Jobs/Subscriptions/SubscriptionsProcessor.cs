using System;
using Octopus.Core.Features.Events;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.ScheduledJobs.Jobs.Subscriptions
{
    /// <summary>
    /// Decides, for one batch of subscriptions, whether any notification work exists up to
    /// upToEventAutoId. If none does, it advances the subscriptions' watermarks in place; otherwise
    /// it queues one server task to do the sending.
    /// </summary>
    public class SubscriptionsProcessor : IProcessSubscriptions
    {
        readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        readonly IServerTaskFactory serverTaskFactory;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IEventsQuery eventsQuery;

        public SubscriptionsProcessor(IBlockingThreadCoordinator blockingThreadCoordinator,
            IServerTaskFactory serverTaskFactory,
            IDocumentStore<Project, string> projectDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IEventsQuery eventsQuery)
        {
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.serverTaskFactory = serverTaskFactory;
            this.projectDocumentStore = projectDocumentStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.eventsQuery = eventsQuery;
        }

        public async Task ProcessSubscriptions(List<Subscription> subscriptions, DateTimeOffset processingDate, long upToEventAutoId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // The check, the watermark updates and the new server task all run in one unit of
            // work. The result says whether a task was added, so the queue is only pulsed after
            // that work has finished.
            var serverTaskCreated = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor,
                IDocumentStore<Core.Model.ServerTasks.ServerTask, string>, bool>(async (queryExecutor, serverTaskDocumentStore, ct) =>
            {
                if (!IsWorkRequiredForSubscriptions(queryExecutor, subscriptions, processingDate, upToEventAutoId, taskLog))
                {
                    await MarkSubscriptionsAsProcessed(queryExecutor, subscriptions, processingDate, upToEventAutoId, taskLog, ct);
                    taskLog.Info($"No notifications need to be sent at this time (upToEventAutoId:{upToEventAutoId}).");
                    return false;
                }

                taskLog.Info($"Notifications need to be sent for subscriptions. This work will now be added to the Octopus task queue to complete (upToEventAutoId:{upToEventAutoId}).");

                // First() throws on an empty list. Reaching this line needs
                // IsWorkRequiredForSubscriptions to have returned true, which can only happen
                // inside its loop, so the list is never empty here.
                var spaceId = subscriptions.First()
                    .SpaceId; // we know there is at least 1 as there is at least 1 event that requires processing
                // One task covers the whole batch, using the first subscription's space. This
                // assumes every subscription in the list shares that space.
                var serverTask = await serverTaskFactory.ProcessSubscriptions(spaceId, processingDate, upToEventAutoId, ct);
                await serverTaskDocumentStore.Add(serverTask, ct);

                return true;
            }, cancellationToken, nameof(ProcessSubscriptions));

            // Waking the queue only when a task was added avoids waking it for nothing on the "no
            // work" path.
            if (serverTaskCreated)
                blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        /// <summary>
        /// Returns true at the first subscription with at least one matching event in its email or
        /// webhook range. An exception for one subscription is logged and counts as work being
        /// required, so no watermarks are advanced here and the batch is handed to a server task.
        /// </summary>
        bool IsWorkRequiredForSubscriptions(IOctopusQueryExecutor queryExecutor, IEnumerable<Subscription> subscriptions, DateTimeOffset processingDate, long upToEventAutoId, ITaskLog taskLog)
        {
            foreach (var subscription in subscriptions)
            {
                try
                {
                    if (subscription.AreEmailSubscriptionsDueToBeProcessed(processingDate))
                    {
                        // We need to skip on the first subscription cycle per subcription / type, and only process the upToEventAutoId
                        // This will prevent thousands of emails if the user has been using the Octopus instance but have
                        // never subscribed and we process 30 days of events.
                        var emailDigestLastProcessedEventAutoId =
                            subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId ?? upToEventAutoId;

                        // With a null watermark the range starts and ends at upToEventAutoId, for
                        // example (500, 500). The intent is that it holds no events, so the first
                        // cycle only sets the watermark.
                        var events = eventsQuery
                            .ForSubscriptionAndAutoIdRange(queryExecutor, subscription, emailDigestLastProcessedEventAutoId,
                                upToEventAutoId, projectDocumentStore, canonicalTagNameMapper);

                        if (events.Any())
                        {
                            return true;
                        }
                    }

                    // Webhooks are checked whenever one is configured, with no due-date test,
                    // unlike email digests.
                    if (subscription.IsWebhookConfigured)
                    {
                        // We need to skip on the first subscription cycle per subcription / type, and only process the upToEventAutoId
                        // This will prevent thousands of webhooks if the user has been using the Octopus instance but have
                        // never subscribed and we process 30 days of events.
                        var webhookLasttProcessedEventAutoId =
                            subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId ?? upToEventAutoId;

                        var events = eventsQuery.ForSubscriptionAndAutoIdRange(queryExecutor, subscription,
                            webhookLasttProcessedEventAutoId, upToEventAutoId,
                            projectDocumentStore, canonicalTagNameMapper);

                        if (events.Any())
                        {
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    taskLog.Error(ex, $"Failed to process subscription '{subscription.Name}'.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reloads each subscription through the same query executor rather than changing the
        /// caller's instances, so the updates belong to the current unit of work. Email and webhook
        /// watermarks move independently, each only under the same condition used to decide whether
        /// it had work.
        /// </summary>
        async Task MarkSubscriptionsAsProcessed(IOctopusQueryExecutor queryExecutor, IEnumerable<Subscription> subscriptions, DateTimeOffset processingDate, long upToEventAutoId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            foreach (var subscription in subscriptions)
            {
                try
                {
                    var subscriptionFromQueryExecutor = await queryExecutor.LoadRequiredAsync<Subscription>(subscription.Id, cancellationToken);
                    
                    if (subscriptionFromQueryExecutor.AreEmailSubscriptionsDueToBeProcessed(processingDate))
                    {
                        subscriptionFromQueryExecutor.EventNotificationSubscription.EmailDigestLastProcessed = processingDate;
                        subscriptionFromQueryExecutor.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId = upToEventAutoId;
                        queryExecutor.Update(subscriptionFromQueryExecutor);
                    }
                    if (subscriptionFromQueryExecutor.IsWebhookConfigured)
                    {
                        subscriptionFromQueryExecutor.EventNotificationSubscription.WebhookLastProcessed = processingDate;
                        subscriptionFromQueryExecutor.EventNotificationSubscription.WebhookLastProcessedEventAutoId = upToEventAutoId;
                        // If both conditions hold, Update runs twice on the same document; the
                        // second call carries both sets of changes.
                        queryExecutor.Update(subscriptionFromQueryExecutor);
                    }
                }
                catch (Exception ex)
                {
                    taskLog.Error(ex, $"Failed to determine work for subscription '{subscription.Name}'.");
                }
            }
        }
    }
}
