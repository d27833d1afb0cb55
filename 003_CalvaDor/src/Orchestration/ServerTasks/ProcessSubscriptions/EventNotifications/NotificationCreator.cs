/*
 * Processes one subscription in a single read-committed transaction. It loads the server
 * configuration, gathers the events between each channel's last processed event id and
 * upToEventAutoId, and hands them to the email and webhook processors. It then records the new
 * markers and commits. The email channel runs only when its digest is due, and the webhook channel
 * runs on every call once configured. Because the markers are written inside the same transaction,
 * an exception that escapes before the commit leaves them unchanged, and the same range is read
 * again next time.
 */
using System.Data;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Events;
using Octopus.Core.Features.Subscriptions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public class NotificationCreator : INotificationCreator
{
    readonly IOctopusRelationalStore store;
    readonly IEmailNotificationProcessor emailNotificationProcessor;
    readonly IWebhookNotificationProcessor webhookNotificationProcessor;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    readonly IEventsQuery eventsQuery;
    readonly IClock clock;

    public NotificationCreator(
        IOctopusRelationalStore store,
        IEmailNotificationProcessor emailNotificationProcessor,
        IWebhookNotificationProcessor webhookNotificationProcessor,
        IDocumentStore<Project, string> projectDocumentStore,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        IEventsQuery eventsQuery,
        IClock clock
    )
    {
        this.store = store;
        this.emailNotificationProcessor = emailNotificationProcessor;
        this.webhookNotificationProcessor = webhookNotificationProcessor;
        this.projectDocumentStore = projectDocumentStore;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.eventsQuery = eventsQuery;
        this.clock = clock;
    }

    /// <summary>
    /// Markers are saved even when the range held no events, so the processed window moves forward
    /// on every run that reaches the commit.
    /// </summary>
    public async Task ProcessEventNotifications(ITaskLog taskLog, Subscription subscription, DateTimeOffset processingDate, long upToEventAutoId, CancellationToken cancellationToken)
    {
        using var transaction = await store.BeginTransactionAsync("NotificationCreator", cancellationToken, IsolationLevel.ReadCommitted);

        var serverConfiguration = transaction.Load<ServerConfiguration>(ServerConfiguration.SingletonId);
        var workFound = false;

        WriteLogToTaskLogContext(taskLog, LogCategory.Info, $"Processing subscription [{subscription.Name}]({Octopus.Core.Routes.WebUrlResolver.ResolveSubscriptionWebUrl(subscription.SpaceId, subscription.Id)})...");

        if (subscription.AreEmailSubscriptionsDueToBeProcessed(processingDate))
        {
            // When no digest has run, the window start is processingDate minus the email
            // frequency: a one-hour frequency with processingDate 10:00 gives 09:00. This value
            // only feeds the email's "since" text and the audit link.
            var lastProcessed = subscription.EventNotificationSubscription.EmailDigestLastProcessed ?? processingDate.AddMinutes(-subscription.EventNotificationSubscription.EmailFrequencyPeriod.TotalMinutes);
            // Without a stored event id, the range both starts and ends at upToEventAutoId instead
            // of at an earlier id.
            var minEventAutoId = subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId ?? upToEventAutoId;
            var events = await eventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, minEventAutoId, upToEventAutoId, projectDocumentStore, canonicalTagNameMapper).ToListAsync(cancellationToken);
            if (events.Any())
            {
                // The transaction is passed as the query executor, so the email processor's SMTP
                // load and permission checks read within this same transaction.
                await emailNotificationProcessor.ProcessEmailNotifications(taskLog, transaction, subscription, events, lastProcessed, processingDate, serverConfiguration, cancellationToken);
                workFound = true;
            }

            MarkEmailSubscriptionAsProcessed(transaction, subscription.Id, processingDate, upToEventAutoId);
        }

        if (subscription.IsWebhookConfigured)
        {
            // A webhook that has never run gets a window start 30 seconds before the clock's
            // current UTC time. Email instead uses processingDate minus its frequency.
            var lastProcessed = subscription.EventNotificationSubscription.WebhookLastProcessed ?? clock.GetUtcTime().AddSeconds(-30);
            var minEventAutoId = subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId ?? upToEventAutoId;
            var events = await eventsQuery.ForSubscriptionAndAutoIdRange(transaction, subscription, minEventAutoId, upToEventAutoId, projectDocumentStore, canonicalTagNameMapper).ToListAsync(cancellationToken);
            if (events.Any())
            {
                await webhookNotificationProcessor.ProcessWebhookNotifications(taskLog, transaction, subscription, events, lastProcessed, processingDate, serverConfiguration, cancellationToken);
                workFound = true;
            }

            // Unlike the email block, this runs on every call for a configured webhook and
            // advances its marker to upToEventAutoId.
            MarkWebhookSubscriptionAsProcessed(transaction, subscription.Id, processingDate, upToEventAutoId);
        }

        WriteLogToTaskLogContext(taskLog, LogCategory.Info, workFound ? "Finished processing subscription." : "Finished processing; no notifications found to process.");

        // Nothing, including the markers, is saved until this commit.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Reloads the stored subscription inside the transaction and changes only the two email
    /// fields, so other fields on the passed-in instance are not written back.
    /// </summary>
    void MarkEmailSubscriptionAsProcessed(IWriteQueryExecutor transaction, string subscriptionId, DateTimeOffset processingDate, long upToEventAutoId)
    {
        var subscription = transaction.LoadRequired<Subscription>(subscriptionId);

        subscription.EventNotificationSubscription.EmailDigestLastProcessed = processingDate;
        subscription.EventNotificationSubscription.EmailDigestLastProcessedEventAutoId = upToEventAutoId;

        transaction.Update(subscription);
    }

    /// <summary>
    /// Works like the email marker, but sets the webhook fields.
    /// </summary>
    void MarkWebhookSubscriptionAsProcessed(IWriteQueryExecutor transaction, string subscriptionId, DateTimeOffset processingDate, long upToEventAutoId)
    {
        var subscription = transaction.LoadRequired<Subscription>(subscriptionId);

        subscription.EventNotificationSubscription.WebhookLastProcessed = processingDate;
        subscription.EventNotificationSubscription.WebhookLastProcessedEventAutoId = upToEventAutoId;

        transaction.Update(subscription);
    }

    void WriteLogToTaskLogContext(ITaskLog taskLog, LogCategory category, string messageText, Exception ex = null) => taskLog.Write(category, ex, messageText);
}
