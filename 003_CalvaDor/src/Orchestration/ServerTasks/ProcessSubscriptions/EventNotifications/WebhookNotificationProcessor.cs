/*
 * Delivers a batch of events to a subscription's webhook, posting one JSON request per event. If
 * the subscription names webhook teams, the events are narrowed per team to what that team's
 * principal may see, and each team gets its own send. Otherwise all events are sent once with no
 * team. Each send runs under a retry policy that restarts the whole send. Any error that survives
 * the retries is written to the task log and swallowed rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Subscriptions.Mapping;
using Octopus.Core.Http;
using Octopus.Core.Mapping.Mappings.EventMappings;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Resources;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared;
using Polly;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications
{
    public class WebhookNotificationProcessor : IWebhookNotificationProcessor
    {
        readonly IOctopusPrincipalLoader principalLoader;
        readonly NotificationEventsFilter eventsFilter;
        readonly IOctopusHttpClientFactory httpClientFactory;
        readonly ILogger logger;

        public WebhookNotificationProcessor(
            IOctopusPrincipalLoader principalLoader,
            NotificationEventsFilter eventsFilter,
            IOctopusHttpClientFactory httpClientFactory,
            ILogger logger)
        {
            this.principalLoader = principalLoader;
            this.eventsFilter = eventsFilter;
            this.httpClientFactory = httpClientFactory;
            this.logger = logger;
        }

        public async Task ProcessWebhookNotifications(
            ITaskLog taskLog,
            IOctopusQueryExecutor queryExecutor,
            Subscription subscription,
            List<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration,
            CancellationToken cancellationToken)
        {
            try
            {
                // With no webhook URI the subscription is skipped before any HTTP client or team
                // query is created.
                if (string.IsNullOrWhiteSpace(subscription.EventNotificationSubscription.WebhookURI))
                    return;

                var httpClient = httpClientFactory.CreateClient();
                // The timeout applies to each individual POST, and a timed-out request counts as a
                // failure for the retry policy.
                httpClient.Timeout = subscription.EventNotificationSubscription.WebhookTimeout;

                if (subscription.EventNotificationSubscription.WebhookTeams.Any())
                {
                    var webhookTeamIds = subscription.EventNotificationSubscription.WebhookTeams;
                    // Listed team ids that match no stored team are silently ignored.
                    var teamsToNotify =
                        await queryExecutor.Query<Team>()
                            .Where(t => webhookTeamIds.Contains(t.Id))
                            .ToListAsync(cancellationToken);

                    // The catch sits outside this loop, so a team whose send fails after all
                    // retries stops notification for every team after it.
                    foreach (var team in teamsToNotify)
                    {
                        // The OperationCanceledException this throws is caught below and logged as
                        // an error.
                        cancellationToken.ThrowIfCancellationRequested();

                        var scopedEvents = await FilterEvents(events, team, queryExecutor, cancellationToken);

                        // A team that can see none of the events gets no request and no summary
                        // line.
                        if (scopedEvents.Count == 0)
                            continue;

                        await SendWebhookNotificationsWithRetry(taskLog, httpClient, subscription, team, scopedEvents,
                            lastProcessed, processingDate, serverConfiguration, cancellationToken);
                    }
                }
                else
                {
                    // A null team makes the summary line omit a team name.
                    await SendWebhookNotificationsWithRetry(taskLog, httpClient, subscription, null, events,
                        lastProcessed, processingDate, serverConfiguration, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                WriteLogToTaskLogContext(taskLog, LogCategory.Error, "Failed to send webhook request.", ex);
            }
        }

        async Task<IOctopusPrincipalInternal> LoadPrincipalForTeam(Team team, CancellationToken cancellationToken)
            => await principalLoader.GetPrincipalForTeam(team.Id, AuthenticationSourceDescriptor.None("Subscription processing for team"), cancellationToken);

        /// <summary>
        /// The principal is loaded per team and the filter is applied to the same full event list
        /// each time, so one event can be sent once for each team allowed to see it.
        /// </summary>
        async Task<List<Event>> FilterEvents(List<Event> events, Team team, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var principal = await LoadPrincipalForTeam(team, cancellationToken);
            return eventsFilter.ApplyBasedOnPrincipal(events, principal, queryExecutor);
        }

        Task SendWebhookNotificationsWithRetry(ITaskLog taskLog, HttpClient httpClient, Subscription subscription,
            Team team, IReadOnlyCollection<Event> events,
            DateTimeOffset lastProcessed, DateTimeOffset processingDate, ServerConfiguration serverConfiguration, CancellationToken cancellationToken)
        {
            // Any exception, including the ControlledFailureException for a non-success status,
            // triggers a retry. Four retries allow up to five attempts, separated by delays from
            // the shared backoff helper. Each attempt re-sends the batch from its first event, so
            // events delivered before a failure are posted again.
            return Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(
                    4,
                    RetryPolicyHelpers.DefaultExponentialBackoffDelay,
                    RetryPolicyHelpers.LogRetry(logger, "Retrying subscription webhook notification"))
                .ExecuteAsync(async ct => await SendWebhookNotifications(taskLog, httpClient, subscription, team, events, lastProcessed, processingDate, serverConfiguration, ct), cancellationToken);
        }

        async Task SendWebhookNotifications(ITaskLog taskLog, HttpClient httpClient, Subscription subscription, Team team, IReadOnlyCollection<Event> events,
            DateTimeOffset lastProcessed, DateTimeOffset processingDate, ServerConfiguration serverConfiguration, CancellationToken cancellationToken)
        {
            // Rechecked here because this method is the unit the retry policy repeats.
            var webhookUri = subscription.EventNotificationSubscription.WebhookURI;

            if (string.IsNullOrWhiteSpace(webhookUri))
                return;

            var subscriptionResource = subscription.ToSubscriptionResource();
            var auditUri = AuditUriHelper.AuditUriForSubscription(subscription, lastProcessed, processingDate, serverConfiguration);
            // A new batch id is generated on every attempt, so a retried batch carries a different
            // id from the failed one.
            var batchId = Guid.NewGuid().ToString();
            var totalEventsInBatch = events.Count;
            var numberOfWebhooksSent = 0;
            var eventNumberInBatch = 0;

            foreach (var @event in events)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The pre-increment makes numbering start at 1. For three events the payloads
                // carry 1, 2 and 3, each with a total of 3.
                var payload = BuildSinglePayloadJson(@event.ToEventResource(), subscriptionResource, processingDate, auditUri, serverConfiguration, batchId, totalEventsInBatch, ++eventNumberInBatch);
                var webhookContent = new StringContent(payload, Encoding.UTF8, "application/json");
                using var requestMessage = new HttpRequestMessage(HttpMethod.Post, webhookUri);

                // The custom header is added only when the key is not blank and a header value is
                // present.
                if (!string.IsNullOrWhiteSpace(subscription.EventNotificationSubscription.WebhookHeaderKey))
                {
                    var webhookHeaderValue = subscription.EventNotificationSubscription.WebhookHeaderValue;
                    if (webhookHeaderValue?.HasValue == true)
                        requestMessage.Headers.Add(subscription.EventNotificationSubscription.WebhookHeaderKey, webhookHeaderValue.Value);
                }

                requestMessage.Content = webhookContent;

                using var response = await httpClient.SendAsync(requestMessage, cancellationToken);
                // A non-success status aborts the rest of this attempt. Events after the failing
                // one are not sent until the policy retries.
                if (!response.IsSuccessStatusCode)
                    throw new ControlledFailureException(
                        $"Webhook {webhookUri} ({@event.Id}) failed, with a status of {response.StatusCode}.");

                WriteLogToTaskLogContext(taskLog, LogCategory.Verbose, $"Webhook {webhookUri} ({@event.Id}) succeeded.");
                numberOfWebhooksSent++;
            }

            // numberOfWebhooksSent equals the batch size at this point, because any failure has
            // already thrown out of the loop.
            if (team != null)
            {
                WriteLogToTaskLogContext(taskLog, LogCategory.Info,
                    $"Successfully processed {numberOfWebhooksSent} webhook notification{(numberOfWebhooksSent == 1 ? "" : "s")} for team '{team.Name}'.");
            }
            else
            {
                WriteLogToTaskLogContext(taskLog, LogCategory.Info,
                    $"Successfully processed {numberOfWebhooksSent} webhook notification{(numberOfWebhooksSent == 1 ? "" : "s")}.");
            }
        }

        void WriteLogToTaskLogContext(ITaskLog taskLog, LogCategory category, string messageText, Exception? ex = null)
        {
            taskLog.Write(category, ex, messageText);
        }

        static string BuildSinglePayloadJson(
            EventResource eventResource,
            SubscriptionResource subscriptionResource,
            DateTimeOffset processingDate,
            string auditUri,
            ServerConfiguration serverConfiguration,
            string batchId,
            int totalEventsInBatch,
            int eventNumberInBatch)
        {
            var payloadWrapper = GetPayloadWrapper(eventResource, subscriptionResource, processingDate, auditUri,
                serverConfiguration, batchId, totalEventsInBatch, eventNumberInBatch);

            // Serializes with the shared basic web-response settings, using an HrefConverter built
            // from a fixed supplier.
            var serializationSettings = JsonSerialization.GetBasicWebResponseSerializerSettings(new HrefConverter(() => string.Empty));

            return JsonConvert.SerializeObject(payloadWrapper, serializationSettings);
        }

        /// <summary>
        /// Pure construction with no I/O. It wraps a SubscriptionPayload carrying the server URI,
        /// audit link, batch identity and this event's position in the batch.
        /// </summary>
        internal static PayloadWrapper GetPayloadWrapper(
            EventResource eventResource,
            SubscriptionResource subscriptionResource,
            DateTimeOffset processingDate,
            string auditUri,
            ServerConfiguration serverConfiguration,
            string batchId,
            int totalEventsInBatch,
            int eventNumberInBatch)
        {
            var payload = new SubscriptionPayload
            {
                ServerUri = serverConfiguration.ServerUri,
                ServerAuditUri = auditUri,
                BatchProcessingDate = processingDate,
                Subscription = subscriptionResource,
                Event = eventResource,
                BatchId = batchId,
                TotalEventsInBatch = totalEventsInBatch,
                EventNumberInBatch = eventNumberInBatch
            };

            return new PayloadWrapper(payload);
        }
    }
}
