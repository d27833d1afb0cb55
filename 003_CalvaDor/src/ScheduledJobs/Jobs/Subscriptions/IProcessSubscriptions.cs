/*
 * Contract that processes a list of subscriptions for a processing date and for events up to a
 * given auto-id. It writes to the task log.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Model.Subscriptions;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.Subscriptions;

public interface IProcessSubscriptions
{
    Task ProcessSubscriptions(
        List<Subscription> subscriptions,
        DateTimeOffset processingDate,
        long upToEventAutoId,
        ITaskLog taskLog,
        CancellationToken cancellationToken
    );
}
