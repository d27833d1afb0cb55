/*
 * Declares notification processing for one subscription up to a given event auto-id, stamped with
 * a processing date and run under log and task contexts.
 */
using System;
using Octopus.Core;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Tasks;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Schedules.EventNotifications
{
    public interface INotificationCreator
    {
        void ProcessEventNotifications(LogContext logContext, ITaskContext taskContext, Subscription subscription, DateTimeOffset processingDate, long upToEventAutoId);
    }
}
