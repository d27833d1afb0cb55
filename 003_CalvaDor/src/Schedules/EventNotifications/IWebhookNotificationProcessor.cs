/*
 * Declares webhook delivery for one subscription's events, taking the same parameters in the same
 * order as the email processor: log and task contexts, transaction, subscription, events, two
 * timestamps and server configuration.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules.EventNotifications
{
    public interface IWebhookNotificationProcessor
    {
        void ProcessWebhookNotifications(
            LogContext logContext,
            ITaskContext taskContext,
            IOctopusRelationalTransaction transaction,
            Subscription subscription,
            List<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration);
    }
}
