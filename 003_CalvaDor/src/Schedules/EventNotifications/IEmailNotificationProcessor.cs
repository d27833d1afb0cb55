/*
 * Declares email delivery for one subscription's batch of events. Callers pass log and task
 * contexts, an open relational transaction, the subscription and its event list, a last-processed
 * and a processing timestamp, and the server configuration; the method returns nothing.
 */
using System;
using System.Collections.Generic;
using Octopus.Core;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules.EventNotifications
{
    public interface IEmailNotificationProcessor
    {
        void ProcessEmailNotifications(
            LogContext logContext,
            ITaskContext taskContext,
            IOctopusRelationalTransaction transaction,
            Subscription subscription,
            List<Event> events,
            DateTimeOffset lastProcessed,
            DateTimeOffset processingDate,
            ServerConfiguration serverConfiguration
        );
    }
}
