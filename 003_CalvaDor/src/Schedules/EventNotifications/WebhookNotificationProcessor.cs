/*
 * Delivers a subscription's events as JSON webhook posts, one HTTP request per event.
 * ProcessWebhookNotifications can send all events once. When the subscription names teams, it
 * instead sends each team only the events that team's principal may see. Each send runs under a
 * retry policy that treats every exception as transient and re-runs the whole batch. Each post
 * wraps a SubscriptionPayload, carrying the batch id and position, in a PayloadWrapper. Results
 * and failures are written to the log context the caller passes in, and failures do not escape
 * ProcessWebhookNotifications.
 */
using Newtonsoft.Json;
using Nevermore;
using Nevermore.Transient;
using Octopus.Core.Http;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Web.Infrastructure.Authentication;
using CalvaDor.Web.Mapping;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CalvaDor.Schedules.EventNotifications
{
    /// <summary>
    /// Outer envelope of every webhook body: EventType is the runtime type name of the payload, so
    /// wrapping a SubscriptionPayload yields SubscriptionPayload, and Timestamp is taken when the
    /// wrapper is built, just before each post is serialized.
    /// </summary>
    public class PayloadWrapper
    {
        public PayloadWrapper(object payload)
        {
            Payload = payload;
            EventType = payload.GetType().Name;
            Timestamp = DateTimeOffset.UtcNow;
        }

        // Returns timestamp for when webhook was sent out in UTC
        public DateTimeOffset Timestamp { get; }
        // Returns event type such as `SubscriptionPayload`
        public string EventType { get; }
        // Returns the `Payload` of the webhook
        public object Payload { get; }
    }

    /// <summary>
    /// Value type holding the per-event body; it is boxed when handed to PayloadWrapper as object.
    /// </summary>
    public struct SubscriptionPayload
    {
        /// <summary>
        /// Returns URI for CalvaDor
        /// </summary>
        public string ServerUri { get; set; }
        /// <summary>
        /// Returns audit URI for subscription
        /// </summary>
        public string ServerAuditUri { get; set; }
        /// <summary>
        /// Returns date event was processed according to the subscription schedule
        /// </summary>
        public DateTimeOffset BatchProcessingDate { get; set; }
        /// <summary>
        /// Returns a Subscription resource
        /// </summary>
        public SubscriptionResource Subscription { get; set; }
        /// <summary>
        /// Returns an Event resource
        /// </summary>
        public EventResource Event { get; set; }
        /// <summary>
        /// This webhook can be sent multiple times ie. if the event is associated with a large number of objects so each object gets its own webhook.
        /// This returns the unique ID of the batch which can be used to determine which batch this webhook belongs to.
        /// </summary>
        public string BatchId { get; set; }
        /// <summary>
        /// Returns the total subscription webhooks being sent for this batch and the associated objects
        /// </summary>
        public int TotalEventsInBatch { get; set; }
        /// <summary>
        /// Returns the number of this subscription webhook within the batch
        /// </summary>
        public int EventNumberInBatch { get; set; }
    }

    /// <summary>
    /// Classifies every exception as transient, so the retry policy in
    /// SendWebhookNotificationsWithRetry retries any failure, including non-success status codes
    /// and request timeouts, until its backoff gives up.
    /// </summary>
    public class SubscriptionWebhookErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public bool IsTransient(Exception ex)
        {
            return true;
        }
    }

    public class WebhookNotificationProcessor : IWebhookNotificationProcessor
    {
        readonly ILogWithContext log;
        readonly IOctopusPrincipalLoader principalLoader;
        readonly IResourceMapper resourceMapper;
        readonly NotificationEventsFilter eventsFilter;
        readonly IOctopusHttpClientFactory httpClientFactory;
        readonly LogContext taskLogContext;

        public WebhookNotificationProcessor(
            ILogWithContext log,
            IOctopusPrincipalLoader principalLoader,
            IResourceMapper resourceMapper,
            NotificationEventsFilter eventsFilter,
            IOctopusHttpClientFactory httpClientFactory)
        {
            this.log = log;
            this.principalLoader = principalLoader;
            this.resourceMapper = resourceMapper;
            this.eventsFilter = eventsFilter;
            this.httpClientFactory = httpClientFactory;
            taskLogContext = log.CurrentContext;
        }

        public void ProcessWebhookNotifications(
            LogContext logContext,
            ITaskContext taskContext,
            IOctopusRelationalTransaction transaction,
            Subscription subscription,
            List<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration)
        {
            // Any exception escaping below, including the last one after retries run out, is
            // logged as a warning and swallowed; because the catch wraps the team loop, a failure
            // for one team also skips every team after it.
            try
            {
                // A exception should not be thrown here if WebhookURI is blank.
                if (string.IsNullOrWhiteSpace(subscription.EventNotificationSubscription.WebhookURI))
                    return;

                // Webhook events are sent sequentially
                var httpClient = httpClientFactory.CreateClient();
                // The subscription's timeout applies to each individual post, and this one client
                // is shared by all teams and events in this call.
                httpClient.Timeout = subscription.EventNotificationSubscription.WebhookTimeout;

                // Team ids that match no stored team are dropped by the IN query and receive
                // nothing; with no teams at all, the else branch sends every event unfiltered.
                if (subscription.EventNotificationSubscription.WebhookTeams.Any())
                {
                    // Filter events per team such that only events that the subscription owner (Team)
                    // has access to are included
                    foreach (var team in transaction.Query<Team>()
                                 .Where("[Id] IN @teamIds")
                                 .Parameter("teamIds", subscription.EventNotificationSubscription.WebhookTeams).ToList())
                    {
                        // Cancellation is checked before each team's filtering, and again before
                        // each event is posted.
                        taskContext.EnsureNotCanceled();
                        var filteredEvents = FilterEvents(events, team, transaction);

                        // Teams that may see none of the events are skipped, so no empty batch and
                        // no summary line is produced for them.
                        if (filteredEvents.Count != 0)
                        {
                            SendWebhookNotificationsWithRetry(logContext,
                                                              taskContext,
                                                              httpClient,
                                                              subscription,
                                                              team,
                                                              filteredEvents,
                                                              lastProcessed,
                                                              processingDate,
                                                              serverConfiguration);
                        }
                    }
                }
                else
                {
                    // A null team means no per-principal filtering, and it selects the summary
                    // message without a team name.
                    SendWebhookNotificationsWithRetry(logContext,
                                                      taskContext,
                                                      httpClient,
                                                      subscription,
                                                      null,
                                                      events,
                                                      lastProcessed,
                                                      processingDate,
                                                      serverConfiguration);
                }
            }
            catch (Exception e)
            {
                WriteLogToTaskLogContext(logContext,
                                         LogCategory.Warning,
                                         "Failed to send webhook request.",
                                         e);
            }
        }

        IOctopusPrincipalInternal LoadPrincipalForTeam(Team team)
        {
            // Loads the principal for the team id; FilterEvents uses it to decide which events the
            // team may see.
            return principalLoader.GetPrincipalForTeam(team.Id, AuthenticationSourceDescriptor.None("Subscription processing for team"));
        }

        List<Event> FilterEvents(List<Event> events, Team team, IOctopusQueryExecutor queryExecutor)
        {
            var principal = LoadPrincipalForTeam(team);

            // The transaction is passed as the query executor, so the filter's lookups run inside
            // the caller's transaction.
            return eventsFilter.ApplyBasedOnPrincipal(events, principal, queryExecutor);
        }

        void SendWebhookNotificationsWithRetry(LogContext logContext,
                                               ITaskContext taskContext,
                                               HttpClient httpClient,
                                               Subscription subscription,
                                               Team team,
                                               IReadOnlyCollection<Event> events,
                                               DateTimeOffset lastProcessed,
                                               DateTimeOffset processingDate,
                                               ServerConfiguration serverConfiguration)
        {
            // Built per call, so each team's batch gets its own attempt count and backoff; retries
            // are logged under the given message.
            var retryPolicy = new RetryPolicy(new SubscriptionWebhookErrorDetectionStrategy(), Nevermore.TransientFaultHandling.DefaultExponentialBackoff)
                .LoggingRetries("Retrying subscription webhook notification");

            // Wait blocks until the async send finishes and rethrows its failure wrapped in an
            // AggregateException, which the strategy still treats as transient. Each retry runs
            // the whole send again, so events posted before the failure are posted again under a
            // new batch id and numbered from 1.
            retryPolicy.ExecuteAction(() => SendWebhookNotifications(logContext,
                                                                     taskContext,
                                                                     httpClient,
                                                                     subscription,
                                                                     team,
                                                                     events,
                                                                     lastProcessed,
                                                                     processingDate,
                                                                     serverConfiguration).Wait());
        }

        async Task SendWebhookNotifications(
            LogContext logContext,
            ITaskContext taskContext,
            HttpClient httpClient,
            Subscription subscription,
            Team team,
            IReadOnlyCollection<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration)
        {
            var webhookUri = subscription.EventNotificationSubscription.WebhookURI;
            // Returns quietly on a blank URI, matching the check in ProcessWebhookNotifications.
            if (string.IsNullOrWhiteSpace(webhookUri)) return;

            // The subscription resource and audit URI are computed once and shared by every event
            // in the batch.
            var subscriptionResource = resourceMapper.ConvertTo<SubscriptionResource>(subscription);
            var auditUri = AuditUriHelper.AuditUriForSubscription(subscription,
                                                                  lastProcessed,
                                                                  processingDate,
                                                                  serverConfiguration);

            // Send unique id for batch of events
            var batchId = Guid.NewGuid().ToString();
            // The total is the count of events handed in, which is the team-filtered list when a
            // team is given.
            var totalEventsInBatch = events.Count;
            // Send event number within batch
            var numberOfWebhooksSent = 0;
            // Pre-incremented in the call below, so numbering starts at 1: three events go out as
            // 1 of 3, 2 of 3 and 3 of 3.
            var eventNumberInBatch = 0;

            foreach (var @event in events)
            {
                taskContext.EnsureNotCanceled();

                var eventResource = resourceMapper.ConvertTo<EventResource>(@event);
                var json = BuildSinglePayloadJson(eventResource,
                                                  subscriptionResource,
                                                  processingDate,
                                                  auditUri,
                                                  serverConfiguration,
                                                  batchId,
                                                  totalEventsInBatch,
                                                  ++eventNumberInBatch);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The custom header is added only when the key is non-blank and the value
                // non-empty, and it is placed on the content headers of each request.
                if (!string.IsNullOrWhiteSpace(subscription.EventNotificationSubscription.WebhookHeaderKey)
                    && !string.IsNullOrEmpty(subscription.EventNotificationSubscription.WebhookHeaderValue))
                {
                    content.Headers.Add(subscription.EventNotificationSubscription.WebhookHeaderKey,
                                        subscription.EventNotificationSubscription.WebhookHeaderValue);
                }

                // Each post is awaited before the next starts, so events are sent in list order.
                using (var response = await httpClient.PostAsync(webhookUri, content))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // Throwing stops the remaining events of this attempt and hands control
                        // back to the retry policy.
                        throw new ControlledFailureException(
                            $"Webhook {webhookUri} ({@event.Id}) failed, with a status of {response.StatusCode}.");
                    }

                    WriteLogToTaskLogContext(logContext,
                                             LogCategory.Verbose,
                                             $"Webhook {webhookUri} ({@event.Id}) succeeded.");
                    // Counts successful posts; since any failure throws, this equals the number of
                    // events whenever the summary is reached.
                    numberOfWebhooksSent++;

                }
            }

            if (team != null)
            {
                // Pluralizes by count: 1 gives notification, while 0 or 2 gives notifications.
                WriteLogToTaskLogContext(logContext,
                                         LogCategory.Info,
                                         $"Successfully processed {numberOfWebhooksSent} webhook notification{(numberOfWebhooksSent == 1 ? "" : "s")} for team '{team.Name}'.");
            }
            else
            {
                WriteLogToTaskLogContext(logContext,
                                         LogCategory.Info,
                                         $"Successfully processed {numberOfWebhooksSent} webhook notification{(numberOfWebhooksSent == 1 ? "" : "s")}.");
            }
        }

        void WriteLogToTaskLogContext(LogContext logContext,
                                      LogCategory category,
                                      string messageText,
                                      Exception ex = null)
        {
            // Writes inside the caller's log context so the entry lands in that task's log rather
            // than the current ambient context; ex is optional and may be null.
            using (log.WithinBlock(logContext))
            {
                log.Write(category, ex, messageText);
            }
        }

        /// <summary>
        /// Serializes one event as a PayloadWrapper around a SubscriptionPayload, so each body
        /// carries the envelope fields (timestamp and event type) around the per-event payload of
        /// URIs, processing date, resources and batch position.
        /// </summary>
        static string BuildSinglePayloadJson(EventResource eventResource, SubscriptionResource subscriptionResource, DateTimeOffset processingDate, string auditUri, ServerConfiguration serverConfiguration, string batchId, int totalEventsInBatch, int eventNumberInBatch)
            => JsonConvert.SerializeObject(new PayloadWrapper(new SubscriptionPayload
                                                              {
                                                                  // Returns URI for CalvaDor
                                                                  ServerUri = serverConfiguration.ServerUri,
                                                                  // Returns audit URI for subscription
                                                                  ServerAuditUri = auditUri,
                                                                  // Returns date event was processed according to the subscription schedule
                                                                  BatchProcessingDate = processingDate,
                                                                  // Returns a Subscription resource
                                                                  Subscription = subscriptionResource,
                                                                  // Returns an Event resource
                                                                  Event = eventResource,
                                                                  // Returns the unique ID of the batch to determine which batch this webhook belongs to
                                                                  BatchId = batchId,
                                                                  // Returns the total subscription webhooks being sent for this batch and the associated objects
                                                                  TotalEventsInBatch = totalEventsInBatch,
                                                                  // Returns the number of this subscription webhook within the batch
                                                                  EventNumberInBatch = eventNumberInBatch
                                                              }));
    }
}
