/*
 * Webhook counterpart of IEmailNotificationProcessor: one subscription, a caller-supplied event
 * list, a query executor and the server configuration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Configuration.Server;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications
{
    public interface IWebhookNotificationProcessor
    {
        /// <summary>
        /// The parameters match ProcessEmailNotifications one for one, so a caller can feed both
        /// processors the same loaded data.
        /// </summary>
        Task ProcessWebhookNotifications(ITaskLog taskLog, IOctopusQueryExecutor queryExecutor, Subscription subscription, List<Event> events, DateTimeOffset lastProcessed, DateTimeOffset processingDate, ServerConfiguration serverConfiguration, CancellationToken cancellationToken);
    }
}
