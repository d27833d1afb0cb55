/*
 * Creates event notifications for one subscription as of processingDate, writing to the task log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Subscriptions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications
{
    public interface INotificationCreator
    {
        /// <summary>
        /// upToEventAutoId is a long from the caller that sets the event id limit for this call.
        /// </summary>
        Task ProcessEventNotifications(ITaskLog taskLog, Subscription subscription, DateTimeOffset processingDate, long upToEventAutoId, CancellationToken cancellationToken);
    }
}
