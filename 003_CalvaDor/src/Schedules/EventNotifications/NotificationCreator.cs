/*
 * Runs one notification pass for a subscription, covering events up to a given auto id, with the
 * email digest and the webhook handled separately inside one transaction. Each channel reads its
 * own last-processed time and event auto id from the subscription, and queries events in the range
 * from that id to upToEventAutoId. It passes any events found to its processor, then stores
 * processingDate and upToEventAutoId as its new watermark. The processors' reads and both
 * watermark updates share the transaction, which is committed only as the final step.
 */
using System;
using System.Linq;
using Nevermore;
using Octopus.Core.Features.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using CalvaDor.Web.Routes.Web;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules.EventNotifications
{
    public class NotificationCreator : INotificationCreator
    {
        private readonly ILogWithContext log;
        private readonly IOctopusRelationalStore store;
        private readonly IEmailNotificationProcessor emailNotificationProcessor;
        private readonly IWebhookNotificationProcessor webhookNotificationProcessor;
        private readonly SubscriptionRoutes subscriptionRoutes;

        public NotificationCreator(
            ILogWithContext log, 
            IOctopusRelationalStore store, 
            IEmailNotificationProcessor emailNotificationProcessor,
            IWebhookNotificationProcessor webhookNotificationProcessor, 
            SubscriptionRoutes subscriptionRoutes)
        {
            this.log = log;
            this.store = store;
            this.emailNotificationProcessor = emailNotificationProcessor;
            this.webhookNotificationProcessor = webhookNotificationProcessor;
            this.subscriptionRoutes = subscriptionRoutes;
        }

        public void ProcessEventNotifications(LogContext logContext, ITaskContext taskContext, Subscription subscription, DateTimeOffset processingDate, long upToEventAutoId)
        {
            // Commit is the last statement, so an exception escaping earlier leaves the
            // transaction uncommitted and no watermark is saved.
            using var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "NotificationCreator");
            // Loaded once and shared by both channels for building links.
            var serverConfiguration = transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId);
            
            var eventsWereFound = false;
            
            WriteLogToTaskLogContext(logContext, LogCategory.Success, "Processing subscription [" + subscription.Name + "](" + ResolveSubscriptionWebUrl(subscription.Id) + ")...");

            // The email channel runs only when the digest schedule says it is due at
            // processingDate; otherwise its watermark is left alone and events wait for the next
            // digest.
            if (subscription.AreEmailSubscriptionsDueToBeProcessed(processingDate))
            {
                // On the first digest the window start is one frequency period before
                // processingDate: a 60-minute frequency at 10:00 gives 09:00. The value is used
                // for display and links, while events are selected by auto id.
                var lastProcessed =
                    subscription.EventNotificationSubscription.EmailDigestLastProcessed ??
                    processingDate.AddMinutes(-subscription.EventNotificationSubscription.EmailFrequencyPeriod.TotalMinutes);

                // With no stored auto id the lower bound equals upToEventAutoId, so a first pass
                // starts at the current position instead of reaching back to older events.
                var lastProcessedEventAutoId = subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId ?? upToEventAutoId;

                var events = EventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, lastProcessedEventAutoId, upToEventAutoId).ToList();

                if (events.Any())
                {
                    emailNotificationProcessor.ProcessEmailNotifications(logContext, taskContext, transaction, subscription, events, lastProcessed, processingDate, serverConfiguration);
                    eventsWereFound = true;
                }

                // The watermark advances even when no events were found or the email processor
                // logged a failure, so those events are not offered to the email channel again.
                MarkEmailSubscriptionAsProcessed(transaction, subscription.Id, processingDate, upToEventAutoId);
            }

            // The webhook channel does not depend on the email schedule and runs on every pass
            // once a webhook is configured.
            if (subscription.IsWebhookConfigured)
            {
                var lastProcessed =
                    subscription.EventNotificationSubscription.WebhookLastProcessed ??
                    DateTimeOffset.UtcNow.AddSeconds(-30);

                var lastProcessedEventAutoId = subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId ?? upToEventAutoId;

                var events = EventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, lastProcessedEventAutoId, upToEventAutoId).ToList();

                if (events.Any())
                {
                    webhookNotificationProcessor.ProcessWebhookNotifications(logContext, taskContext, transaction, subscription, events, lastProcessed, processingDate, serverConfiguration);
                    eventsWereFound = true;
                }

                // The webhook has its own watermark fields, so the two channels advance
                // independently.
                MarkWebhookSubscriptionAsProcessed(transaction, subscription.Id, processingDate, upToEventAutoId);
            }
            
            WriteLogToTaskLogContext(logContext, LogCategory.Success, eventsWereFound
                ? "Finished processing subscription."
                : "Finished processing; no notifications found to process.");
            
            transaction.Commit();
        }

        private void MarkEmailSubscriptionAsProcessed(Nevermore.IRelationalTransaction transaction, string subscriptionId, DateTimeOffset processingDate, long upToEventAutoId)
        {
            // The subscription is reloaded inside the transaction and only its watermark fields
            // are set, so the caller's instance is not changed.
            var subscription = transaction.LoadRequired<Subscription>(subscriptionId);
            subscription.EventNotificationSubscription.EmailDigestLastProcessed = processingDate;
            subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId = upToEventAutoId;
            transaction.Update(subscription);
        }

        private void MarkWebhookSubscriptionAsProcessed(Nevermore.IRelationalTransaction transaction, string subscriptionId, DateTimeOffset processingDate, long upToEventAutoId)
        {
            var subscription = transaction.LoadRequired<Subscription>(subscriptionId);
            subscription.EventNotificationSubscription.WebhookLastProcessed = processingDate;
            subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId = upToEventAutoId;
            transaction.Update(subscription);
        }

        void WriteLogToTaskLogContext(LogContext logContext, LogCategory category, string messageText, Exception ex = null)
        {
            using (log.WithinBlock(logContext))
            {
                log.Write(category, ex, messageText);
            }
        }

        private string ResolveSubscriptionWebUrl(string releaseId)
        {
            // Fills the id placeholder of the subscription show route, giving the link written to
            // the task log.
            return UrlTemplate.Resolve(subscriptionRoutes.Show, new { id = releaseId });
        }
    }
}
